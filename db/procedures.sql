-- The SOExec stored procedures as functions. The stand-in calls
--   EXEC Name @A=..., @B=...   as   select * from name(a => ..., b => ...)
-- so the argument names are the C# parameter names, lower case, without '@'.

-- F15 timestamp (yyMMddHHmmssfff) as shown in reports: yyyy/MM/dd HH:mm:ss
create function f15_display(ts text) returns text language sql immutable as $$
  select to_char(to_timestamp(left($1, 12), 'YYMMDDHH24MISS'), 'YYYY/MM/DD HH24:MI:SS')
$$;

-- comma-separated transimids to an array
create function transimid_list(ids text) returns bigint[] language sql immutable as $$
  select array(select trim(x)::bigint from unnest(string_to_array($1, ',')) x where trim(x) <> '')
$$;

-- Rec: standing orders sent to the bank and not yet executed (reconciled), with the
-- payment id of their latest External_Payments row. CANCELLED and FAILED ones are dropped.
create function getpendingstandingorders()
returns table (merchantid integer, id integer, merchantsoid integer, iban text, sotype text,
               totalamount numeric, totalnbrofrecords integer, maptotrans text, xlsfilepath text,
               datecreated text, isexecuted boolean, souniquenumber text, paymentid text)
language sql stable as $$
  select h.merchantid, h.id, h.merchantsoid, h.iban, h.sotype, h.totalamount, h.totalnbrofrecords,
         h.maptotrans, h.xlsfilepath, h.datecreated, h.isexecuted, h.souniquenumber, p.paymentid
  from so_history h
  cross join lateral (select e.paymentid, e.paymentstatus from external_payments e
                      where e.maptotrans = h.maptotrans and e.paymentid is not null
                      order by e.id desc limit 1) p
  where not h.isexecuted
    and upper(trim(coalesce(p.paymentstatus, ''))) not in ('CANCELLED', 'FAILED')
  order by h.id
$$;

-- RT, EOBD, EOW, Scheduled: approved, unreconciled transactions of the merchants whose
-- ACTIVE standing order has this SO type, one row per transaction.
create function getmerchantpaymentshistory(sotype text)
returns table (merchantid integer, soid integer, cramount numeric, iban text, bic text, name text,
               country text, currency text, commission numeric, tips numeric, realcommission numeric,
               commissionlimit numeric, agreementeffectdate text, commissionexpirydate text,
               commissionagreementeffectdate text, trantype text, sendername text, iswalletso boolean,
               transimid bigint, reasonfortransfer text, bankname text, receiverphone text,
               lastsoexecutiondate text, sominamount_limitdays integer, isstaticcommission boolean,
               philodiscount numeric, philocardtype text, trxdate text)
language sql stable as $$
  select so.merchantid, so.id, t.cramount, so.iban, b.bic, so.name, so.country, so.currency,
         m.commission, t.tips, t.commission, m.commissionlimit, m.agreementeffectdate,
         m.commissionexpirydate, m.commissionagreementeffectdate, t.trantype, t.sendername,
         so.iswalletso, t.transimid, t.reasonfortransfer, b.name,
         t.receiverphone, so.lastsodate,
         so.sominamount_limitdays, m.isstaticcommission, t.philodiscount, t.philocardtype,
         left(t.timestamptreated, 6)
  from merchant_so so
  join transactions t on t.merchantid = so.merchantid and t.isreconciled = 0 and t.status = 'APPROVED'
  left join merchant_master m on m.merchantid = so.merchantid
  left join external_transfer_banks b on b.id = so.bankid
  where so.status = 'ACTIVE' and upper(so.sotype) = upper($1)
  order by so.merchantid, t.tranid
$$;

-- Commission already taken from each merchant (every merchant gets a row): the sum of
-- its standing orders' commission since its commission agreement date (yyyyMMdd), or ever.
create function getmerchantcommissioncumulation()
returns table (merchantuserid integer, commissionsum numeric)
language sql stable as $$
  select ids.merchantid, coalesce(sum(h.totalcommission), 0)::numeric
  from (select merchantid from merchant_master union select merchantid from merchant_so) ids
  left join merchant_master m on m.merchantid = ids.merchantid
  left join so_history h on h.merchantid = ids.merchantid
                        and h.datecreated >= coalesce(m.commissionagreementeffectdate, '')
  group by ids.merchantid
  order by ids.merchantid
$$;

-- Credits received by a user since timestampTreated (F15).
create function getcreditlimit(statusapproved text, userid integer, timestamptreated text)
returns table (cramount numeric, amount numeric, tranid integer, transimid bigint, status text,
               timestamptreated text)
language sql stable as $$
  select t.cramount, t.amount, t.tranid, t.transimid, t.status, t.timestamptreated
  from transactions t
  where t.receiverid = $2 and t.status = $1 and t.timestamptreated >= $3
  order by t.timestamptreated
$$;

-- Row 1: the user's balance (approved credits minus approved debits).
-- Row 2: the held balance (credits in status HELD), null when none.
create function getuserbalance(statusapproved text, userid integer)
returns table (balance numeric)
language sql stable as $$
  select v.balance from (values
    (1, coalesce((select sum(cramount) from transactions where receiverid = $2 and status = $1), 0)
      - coalesce((select sum(amount) from transactions where senderid = $2 and status = $1), 0)),
    (2, (select sum(cramount) from transactions where receiverid = $2 and status = 'HELD'))
  ) v(n, balance)
  order by v.n
$$;

-- Net payout of unreconciled transactions of a merchant, with the merchant's commission rule
-- (the same as the EOBD job: fixed per transaction, or a percent of the amount without tips
-- rounded up to the cent, dropped once the cumulated commission exceeds the limit).
create function so_payout(ids bigint[], merchant integer,
                          out n integer, out gross numeric, out commission numeric)
language sql stable as $$
  select count(*)::integer, coalesce(sum(t.cramount), 0),
         coalesce(sum(case when coalesce(m.isstaticcommission, false) then coalesce(m.commission, 0)
                           else round(ceil((t.cramount - t.tips) *
                                           case when coalesce(m.commissionlimit, 0) = 0
                                                  or coalesce(c.commissionsum, 0) <= m.commissionlimit
                                                then coalesce(m.commission, 0) else 0 end) / 100, 2) end), 0)
  from transactions t
  left join merchant_master m on m.merchantid = $2
  left join getmerchantcommissioncumulation() c on c.merchantuserid = $2
  where t.transimid = any ($1) and t.merchantid = $2 and t.isreconciled = 0
$$;

-- EOBD wallet standing order: credits the merchant's wallet user with the net payout (an
-- APPROVED transaction), marks the transactions reconciled, records the executed SO in
-- SO_History and the merchant's last SO date. Returns one row: the balance log text, which
-- contains "transaction rolled back" when nothing was done.
create function reconcilewalletso(transimids text, walletuserid integer, merchantsoid integer,
                                  merchantid integer, sotype text, souniquenumber text,
                                  walletusername text, walletiban text, walletmobileno text,
                                  totalnbrofrecords integer, xlsfilepath text)
returns table (logbalance text)
language plpgsql as $$
#variable_conflict use_column
declare
  ids bigint[] := transimid_list(reconcilewalletso.transimids);
  p record;
  net numeric;
  bal0 numeric;
begin
  perform 1 from transactions t where t.transimid = any (ids) for update;
  select * into p from so_payout(ids, reconcilewalletso.merchantid);
  if p.n = 0 or p.n <> cardinality(ids) then
    return query select format('Transaction rolled back: %s of %s transactions unreconciled for merchant %s',
                               p.n, cardinality(ids), reconcilewalletso.merchantid);
    return;
  end if;
  net := p.gross - p.commission;
  select b.balance into bal0 from getuserbalance('APPROVED', walletuserid) b limit 1;

  insert into transactions (trantype, status, receiverid, amount, cramount, timestamptreated,
                            receivername, receiverphone, reasonfortransfer, referenceno, isreconciled)
  values ('SOTOWALLET', 'APPROVED', walletuserid, net, net, to_char(localtimestamp, 'YYMMDDHH24MISSMS'),
          walletusername, walletmobileno, 'SO ' || reconcilewalletso.souniquenumber,
          reconcilewalletso.souniquenumber, 1);
  update transactions t set isreconciled = 1 where t.transimid = any (ids);
  insert into so_history (merchantid, merchantsoid, iban, sotype, totalamount, totalcommission,
                          totalnbrofrecords, datecreated, xlsfilepath, maptotrans, isexecuted, souniquenumber)
  values (reconcilewalletso.merchantid, reconcilewalletso.merchantsoid, walletiban, reconcilewalletso.sotype,
          net, p.commission, reconcilewalletso.totalnbrofrecords, to_char(localtimestamp, 'YYYYMMDDHH24MISSMS'),
          reconcilewalletso.xlsfilepath, reconcilewalletso.transimids, true, reconcilewalletso.souniquenumber);
  update merchant_so s set lastsodate = to_char(localtimestamp, 'YYMMDDHH24MISSMS')
  where s.id = reconcilewalletso.merchantsoid;

  return query select format('Wallet user %s balance %s -> %s (SO %s, %s transactions, commission %s): SUCCESS',
                             walletuserid, bal0, bal0 + net, reconcilewalletso.souniquenumber, p.n, p.commission);
end
$$;

-- Rec, payment EXECUTED: marks the standing order(s) of these transactions executed, their
-- transactions reconciled, and takes the paid amount off the IXRIRIO system account.
-- Returns one row (the balance log text), or no row when there was nothing to reconcile
-- or a transaction of the order is missing.
create function reconcileso(transimids text)
returns table (logbalance text)
language plpgsql as $$
#variable_conflict use_column
declare
  paid numeric;
  sos text;
  acc record;
begin
  -- an order whose transactions are not all there is not reconciled
  if (select count(*) from transactions t where t.transimid = any (transimid_list(reconcileso.transimids)))
     <> cardinality(transimid_list(reconcileso.transimids)) then
    return;
  end if;
  with done as (
    update so_history h set isexecuted = true
    where h.maptotrans = trim(reconcileso.transimids) and not h.isexecuted
    returning h.id, h.totalamount)
  select sum(totalamount), string_agg(id::text, ',') into paid, sos from done;
  if sos is null then
    return;
  end if;
  update transactions t set isreconciled = 1
  where t.transimid = any (transimid_list(reconcileso.transimids));
  select a.id, a.balance into acc from sysaccounts a
  where a.status = 'active' and upper(a.description) like '%IXRIRIO%' order by a.id limit 1 for update;
  update sysaccounts a set balance = coalesce(a.balance, 0) - coalesce(paid, 0),
                           datechanged = to_char(localtimestamp, 'YYMMDDHH24MISSMS')
  where a.id = acc.id;
  return query select format('IXRIRIO balance %s -> %s (SO_History %s, paid %s): SUCCESS',
                             acc.balance, coalesce(acc.balance, 0) - coalesce(paid, 0), sos, paid);
end
$$;

-- Rec report: one row per transaction of the standing order paid by this bank payment.
create function getsopaymentdetails(paymentid text)
returns table (merchantid integer, merchantimagebinary bytea, amount numeric, bankname text,
               beneficiaryiban text, beneficiaryname text, commissionvalue numeric, datetime text,
               grossamount numeric, merchantname text, netamount numeric, paymentmode text,
               soreference text, tips numeric, trandatetime text, tranid integer, transimid bigint,
               additionalinfo text, merchantemail text, nbroftransactions integer, currency text,
               branch text, merchantuser text, merchantusertype text, commission numeric, type text,
               sendername text, senderphone text, reasonfortransfer text, receivername text,
               referenceno text, reporttype text)
language sql stable as $$
  select h.merchantid, m.merchantimagebinary, t.cramount, b.name, h.iban, so.name,
         h.totalcommission,
         to_char(to_timestamp(left(h.datecreated, 14), 'YYYYMMDDHH24MISS'), 'YYYY/MM/DD HH24:MI:SS'),
         h.totalamount + coalesce(h.totalcommission, 0), m.name, h.totalamount, e.paymenttype,
         h.souniquenumber, t.tips, f15_display(t.timestamptreated), t.tranid, t.transimid,
         coalesce(t.additionalinfo, '{}'), m.email, h.totalnbrofrecords, so.currency, u.branch,
         nullif(trim(concat_ws(' ', u.fname, u.lname)), ''), u.usertype, t.commission, t.trantype,
         t.sendername, t.senderphone, t.reasonfortransfer, t.receivername, t.referenceno, m.reporttype
  from (select x.maptotrans, x.paymenttype from external_payments x
        where x.paymentid = $1 order by x.id desc limit 1) e
  cross join lateral (select y.* from so_history y where y.maptotrans = e.maptotrans
                      order by y.id desc limit 1) h
  join transactions t on t.transimid = any (transimid_list(h.maptotrans))
  left join merchant_so so on so.id = h.merchantsoid
  left join merchant_master m on m.merchantid = h.merchantid
  left join external_transfer_banks b on b.id = so.bankid
  left join user_master u on u.userid = t.receiverid
  order by t.tranid
$$;
