-- Configuration rows of the SOExec database, pointing at this machine.

-- Hours are compared as DateTime.Now.Hour == int.Parse(x); EOWDay with
-- DateTime.Now.DayOfWeek.ToString().ToUpper(). Non-ASTRO transfers: RT pays them only in
-- the ExtTrsfTime hour, EOBD/EOW/Scheduled up to that hour, so it is the latest hour.
insert into soexec_config (srv_eobdmstimedelay, srv_rtmstimedelay, srv_scheduledmstimedelay,
  srv_recmstimedelay, srv_eowmstimedelay, datecreated, datetreated, srv_minutestonotifymaintenance,
  srv_autoswitch, eobdtime, eowtime, scheduledtime, exttrsftime, eowday, contactphonenumber)
values (60000, 60000, 60000, 60000, 60000, to_char(localtimestamp, 'YYYYMMDDHH24MISS'), null, 30,
  false, '18', '17', '10', '20', 'FRIDAY', '+302100000000');

insert into sysconfig (mobilenbrstoalert, emailstoalert)
values ('+306900000000', 'backoffice@localhost');

insert into sms_config (smssender, smspassword, smsusername, smssenderid)
values ('http://127.0.0.1:8086/sms', 'elridor-sms', 'elridor', 'ELRIDOR');

insert into soexec_srvdetails (srv_name, srv_status, srv_datecreated, srv_dateprocessed,
  srv_treatedby, priority, isproduction)
values ('elriDor', 'ON', to_char(localtimestamp, 'YYYYMMDDHH24MISSMS'),
  to_char(localtimestamp, 'YYYYMMDDHH24MISSMS'), null, 1, false);

-- AccountNo = AES-256-CBC/PKCS7, key SHA256(""), IV MD5(""), Base64, of GR1601101250000000012300695.
-- status is lower case: getSysAccounts queries status = 'active'.
insert into sysaccounts (description, accountno, balance, status, datechanged)
values ('IXRIRIO Main Account', 'AN1V/vU6g+NlSc7+wmyKVW3cOiorgLWlheedZx8Sv0U=', 1000000.00, 'active',
  to_char(localtimestamp, 'YYMMDDHH24MISSMS'));

-- every key the jobs read, once with isProduction false and once true
insert into utilities (utilitykey, utilityvalue, isproduction)
select k, v, p from (values
  ('astroBankApiURL', 'http://127.0.0.1:8085'),
  ('client_id', 'elridor-client'),
  ('client_secret', 'elridor-secret'),
  ('grant_type', 'password'),
  ('scope', 'payments'),
  ('username', 'elridor'),
  ('password', 'elridor-pass'),
  ('POSTToken', '/oauth2/token'),
  ('POSTInitiatePayment', '/payments'),
  ('POSTSubmitPayment', '/payments/PaymentID/submit'),
  ('GETPayment', '/payments/PaymentID')
) kv(k, v) cross join (values (false), (true)) pr(p)
order by p, k;

insert into mail_parameters (smtp_ip, smtp_port, mail_from)
values ('127.0.0.1', 2525, 'elridor@localhost');

-- ids 1, 2
insert into external_transfer_banks (name, bic) values
  ('ASTRO BANK', 'ASTOGRAAXXX'),
  ('NATIONAL BANK OF GREECE', 'ETHNGRAAXXX');
