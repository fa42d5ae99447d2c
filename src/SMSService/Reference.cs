namespace elriDor.SMSService {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ElbaridBinding", Namespace="urn:ElbaridTNS")]
    public partial class ElbaridService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private AuthHeader authHeaderValueField;
        
        private System.Threading.SendOrPostCallback unicastOperationCompleted;
        
        private System.Threading.SendOrPostCallback broadcastOperationCompleted;
        
        private System.Threading.SendOrPostCallback multiunicastOperationCompleted;
        
        private System.Threading.SendOrPostCallback templateSMSOperationCompleted;
        
        private System.Threading.SendOrPostCallback testAccountOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkMessageOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkMultiMessageOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkDeliveryReportOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkMultiOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkIdOnAllServersOperationCompleted;
        
        private System.Threading.SendOrPostCallback submitDeliveryReceivedOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkBulkDeliveryReportOperationCompleted;
        
        private System.Threading.SendOrPostCallback checkAppDetailsOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;

        /// <remarks/>
        public ElbaridService() {
            this.Url = global::elriDor.Properties.Settings.Default.elriDor_SMSService_ElbaridService;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public AuthHeader AuthHeaderValue {
            get {
                return this.authHeaderValueField;
            }
            set {
                this.authHeaderValueField = value;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event unicastCompletedEventHandler unicastCompleted;
        
        /// <remarks/>
        public event broadcastCompletedEventHandler broadcastCompleted;
        
        /// <remarks/>
        public event multiunicastCompletedEventHandler multiunicastCompleted;
        
        /// <remarks/>
        public event templateSMSCompletedEventHandler templateSMSCompleted;
        
        /// <remarks/>
        public event testAccountCompletedEventHandler testAccountCompleted;
        
        /// <remarks/>
        public event checkMessageCompletedEventHandler checkMessageCompleted;
        
        /// <remarks/>
        public event checkMultiMessageCompletedEventHandler checkMultiMessageCompleted;
        
        /// <remarks/>
        public event checkDeliveryReportCompletedEventHandler checkDeliveryReportCompleted;
        
        /// <remarks/>
        public event checkMultiCompletedEventHandler checkMultiCompleted;
        
        /// <remarks/>
        public event checkIdOnAllServersCompletedEventHandler checkIdOnAllServersCompleted;
        
        /// <remarks/>
        public event submitDeliveryReceivedCompletedEventHandler submitDeliveryReceivedCompleted;
        
        /// <remarks/>
        public event checkBulkDeliveryReportCompletedEventHandler checkBulkDeliveryReportCompleted;
        
        /// <remarks/>
        public event checkAppDetailsCompletedEventHandler checkAppDetailsCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/unicast", RequestNamespace="urn:unicast", ResponseNamespace="urn:unicast")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public string unicast(Sms Sms) {
            object[] results = this.Invoke("unicast", new object[] {
                        Sms});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void unicastAsync(Sms Sms) {
            this.unicastAsync(Sms, null);
        }
        
        /// <remarks/>
        public void unicastAsync(Sms Sms, object userState) {
            if ((this.unicastOperationCompleted == null)) {
                this.unicastOperationCompleted = new System.Threading.SendOrPostCallback(this.OnunicastOperationCompleted);
            }
            this.InvokeAsync("unicast", new object[] {
                        Sms}, this.unicastOperationCompleted, userState);
        }
        
        private void OnunicastOperationCompleted(object arg) {
            if ((this.unicastCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.unicastCompleted(this, new unicastCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/broadcast", RequestNamespace="urn:broadcast", ResponseNamespace="urn:broadcast")]
        [return: System.Xml.Serialization.SoapElementAttribute("broadcastResponse")]
        public string broadcast(Sms Sms) {
            object[] results = this.Invoke("broadcast", new object[] {
                        Sms});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void broadcastAsync(Sms Sms) {
            this.broadcastAsync(Sms, null);
        }
        
        /// <remarks/>
        public void broadcastAsync(Sms Sms, object userState) {
            if ((this.broadcastOperationCompleted == null)) {
                this.broadcastOperationCompleted = new System.Threading.SendOrPostCallback(this.OnbroadcastOperationCompleted);
            }
            this.InvokeAsync("broadcast", new object[] {
                        Sms}, this.broadcastOperationCompleted, userState);
        }
        
        private void OnbroadcastOperationCompleted(object arg) {
            if ((this.broadcastCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.broadcastCompleted(this, new broadcastCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/multiunicast", RequestNamespace="urn:multiunicast", ResponseNamespace="urn:multiunicast")]
        [return: System.Xml.Serialization.SoapElementAttribute("multiunicastResponse")]
        public string multiunicast(Sms Sms) {
            object[] results = this.Invoke("multiunicast", new object[] {
                        Sms});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void multiunicastAsync(Sms Sms) {
            this.multiunicastAsync(Sms, null);
        }
        
        /// <remarks/>
        public void multiunicastAsync(Sms Sms, object userState) {
            if ((this.multiunicastOperationCompleted == null)) {
                this.multiunicastOperationCompleted = new System.Threading.SendOrPostCallback(this.OnmultiunicastOperationCompleted);
            }
            this.InvokeAsync("multiunicast", new object[] {
                        Sms}, this.multiunicastOperationCompleted, userState);
        }
        
        private void OnmultiunicastOperationCompleted(object arg) {
            if ((this.multiunicastCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.multiunicastCompleted(this, new multiunicastCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/templateSMS", RequestNamespace="urn:templateSMS", ResponseNamespace="urn:templateSMS")]
        [return: System.Xml.Serialization.SoapElementAttribute("templateSMSResponse")]
        public string templateSMS(Sms Sms) {
            object[] results = this.Invoke("templateSMS", new object[] {
                        Sms});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void templateSMSAsync(Sms Sms) {
            this.templateSMSAsync(Sms, null);
        }
        
        /// <remarks/>
        public void templateSMSAsync(Sms Sms, object userState) {
            if ((this.templateSMSOperationCompleted == null)) {
                this.templateSMSOperationCompleted = new System.Threading.SendOrPostCallback(this.OntemplateSMSOperationCompleted);
            }
            this.InvokeAsync("templateSMS", new object[] {
                        Sms}, this.templateSMSOperationCompleted, userState);
        }
        
        private void OntemplateSMSOperationCompleted(object arg) {
            if ((this.templateSMSCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.templateSMSCompleted(this, new templateSMSCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/testAccount", RequestNamespace="urn:testAccount", ResponseNamespace="urn:testAccount")]
        [return: System.Xml.Serialization.SoapElementAttribute("remainingUnits")]
        public string testAccount(string inputTestAccount) {
            object[] results = this.Invoke("testAccount", new object[] {
                        inputTestAccount});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void testAccountAsync(string inputTestAccount) {
            this.testAccountAsync(inputTestAccount, null);
        }
        
        /// <remarks/>
        public void testAccountAsync(string inputTestAccount, object userState) {
            if ((this.testAccountOperationCompleted == null)) {
                this.testAccountOperationCompleted = new System.Threading.SendOrPostCallback(this.OntestAccountOperationCompleted);
            }
            this.InvokeAsync("testAccount", new object[] {
                        inputTestAccount}, this.testAccountOperationCompleted, userState);
        }
        
        private void OntestAccountOperationCompleted(object arg) {
            if ((this.testAccountCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.testAccountCompleted(this, new testAccountCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/checkMessage", RequestNamespace="urn:checkMessage", ResponseNamespace="urn:checkMessage")]
        [return: System.Xml.Serialization.SoapElementAttribute("found")]
        public bool checkMessage(string vbIdTime) {
            object[] results = this.Invoke("checkMessage", new object[] {
                        vbIdTime});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void checkMessageAsync(string vbIdTime) {
            this.checkMessageAsync(vbIdTime, null);
        }
        
        /// <remarks/>
        public void checkMessageAsync(string vbIdTime, object userState) {
            if ((this.checkMessageOperationCompleted == null)) {
                this.checkMessageOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckMessageOperationCompleted);
            }
            this.InvokeAsync("checkMessage", new object[] {
                        vbIdTime}, this.checkMessageOperationCompleted, userState);
        }
        
        private void OncheckMessageOperationCompleted(object arg) {
            if ((this.checkMessageCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkMessageCompleted(this, new checkMessageCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/checkMultiMessage", RequestNamespace="urn:checkMultiMessage", ResponseNamespace="urn:checkMultiMessage")]
        [return: System.Xml.Serialization.SoapElementAttribute("found")]
        public string checkMultiMessage(string vbIdTime) {
            object[] results = this.Invoke("checkMultiMessage", new object[] {
                        vbIdTime});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void checkMultiMessageAsync(string vbIdTime) {
            this.checkMultiMessageAsync(vbIdTime, null);
        }
        
        /// <remarks/>
        public void checkMultiMessageAsync(string vbIdTime, object userState) {
            if ((this.checkMultiMessageOperationCompleted == null)) {
                this.checkMultiMessageOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckMultiMessageOperationCompleted);
            }
            this.InvokeAsync("checkMultiMessage", new object[] {
                        vbIdTime}, this.checkMultiMessageOperationCompleted, userState);
        }
        
        private void OncheckMultiMessageOperationCompleted(object arg) {
            if ((this.checkMultiMessageCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkMultiMessageCompleted(this, new checkMultiMessageCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/checkDeliveryReport", RequestNamespace="urn:checkDeliveryReport", ResponseNamespace="urn:checkDeliveryReport")]
        [return: System.Xml.Serialization.SoapElementAttribute("parameters")]
        public DeliveryReport checkDeliveryReport() {
            object[] results = this.Invoke("checkDeliveryReport", new object[0]);
            return ((DeliveryReport)(results[0]));
        }
        
        /// <remarks/>
        public void checkDeliveryReportAsync() {
            this.checkDeliveryReportAsync(null);
        }
        
        /// <remarks/>
        public void checkDeliveryReportAsync(object userState) {
            if ((this.checkDeliveryReportOperationCompleted == null)) {
                this.checkDeliveryReportOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckDeliveryReportOperationCompleted);
            }
            this.InvokeAsync("checkDeliveryReport", new object[0], this.checkDeliveryReportOperationCompleted, userState);
        }
        
        private void OncheckDeliveryReportOperationCompleted(object arg) {
            if ((this.checkDeliveryReportCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkDeliveryReportCompleted(this, new checkDeliveryReportCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/checkMulti", RequestNamespace="urn:checkMulti", ResponseNamespace="urn:checkMulti")]
        [return: System.Xml.Serialization.SoapElementAttribute("chkMultiRes")]
        public chkMultiRes checkMulti(chkMultiReq chkMultiReq) {
            object[] results = this.Invoke("checkMulti", new object[] {
                        chkMultiReq});
            return ((chkMultiRes)(results[0]));
        }
        
        /// <remarks/>
        public void checkMultiAsync(chkMultiReq chkMultiReq) {
            this.checkMultiAsync(chkMultiReq, null);
        }
        
        /// <remarks/>
        public void checkMultiAsync(chkMultiReq chkMultiReq, object userState) {
            if ((this.checkMultiOperationCompleted == null)) {
                this.checkMultiOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckMultiOperationCompleted);
            }
            this.InvokeAsync("checkMulti", new object[] {
                        chkMultiReq}, this.checkMultiOperationCompleted, userState);
        }
        
        private void OncheckMultiOperationCompleted(object arg) {
            if ((this.checkMultiCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkMultiCompleted(this, new checkMultiCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/checkIdOnAllServers", RequestNamespace="urn:checkIdOnAllServers", ResponseNamespace="urn:checkIdOnAllServers")]
        [return: System.Xml.Serialization.SoapElementAttribute("checkIdOnAllServersRes")]
        public chkMultiRes checkIdOnAllServers(chkMultiReq checkIdOnAllServersReq) {
            object[] results = this.Invoke("checkIdOnAllServers", new object[] {
                        checkIdOnAllServersReq});
            return ((chkMultiRes)(results[0]));
        }
        
        /// <remarks/>
        public void checkIdOnAllServersAsync(chkMultiReq checkIdOnAllServersReq) {
            this.checkIdOnAllServersAsync(checkIdOnAllServersReq, null);
        }
        
        /// <remarks/>
        public void checkIdOnAllServersAsync(chkMultiReq checkIdOnAllServersReq, object userState) {
            if ((this.checkIdOnAllServersOperationCompleted == null)) {
                this.checkIdOnAllServersOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckIdOnAllServersOperationCompleted);
            }
            this.InvokeAsync("checkIdOnAllServers", new object[] {
                        checkIdOnAllServersReq}, this.checkIdOnAllServersOperationCompleted, userState);
        }
        
        private void OncheckIdOnAllServersOperationCompleted(object arg) {
            if ((this.checkIdOnAllServersCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkIdOnAllServersCompleted(this, new checkIdOnAllServersCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/submitDeliveryReceived", RequestNamespace="urn:submitDeliveryReceived", ResponseNamespace="urn:submitDeliveryReceived")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public bool submitDeliveryReceived(string ids) {
            object[] results = this.Invoke("submitDeliveryReceived", new object[] {
                        ids});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void submitDeliveryReceivedAsync(string ids) {
            this.submitDeliveryReceivedAsync(ids, null);
        }
        
        /// <remarks/>
        public void submitDeliveryReceivedAsync(string ids, object userState) {
            if ((this.submitDeliveryReceivedOperationCompleted == null)) {
                this.submitDeliveryReceivedOperationCompleted = new System.Threading.SendOrPostCallback(this.OnsubmitDeliveryReceivedOperationCompleted);
            }
            this.InvokeAsync("submitDeliveryReceived", new object[] {
                        ids}, this.submitDeliveryReceivedOperationCompleted, userState);
        }
        
        private void OnsubmitDeliveryReceivedOperationCompleted(object arg) {
            if ((this.submitDeliveryReceivedCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.submitDeliveryReceivedCompleted(this, new submitDeliveryReceivedCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/checkBulkDeliveryReport", RequestNamespace="urn:checkBulkDeliveryReport", ResponseNamespace="urn:checkBulkDeliveryReport")]
        [return: System.Xml.Serialization.SoapElementAttribute("dlrs")]
        public arrayOfDlrs checkBulkDeliveryReport(string vbIdTime) {
            object[] results = this.Invoke("checkBulkDeliveryReport", new object[] {
                        vbIdTime});
            return ((arrayOfDlrs)(results[0]));
        }
        
        /// <remarks/>
        public void checkBulkDeliveryReportAsync(string vbIdTime) {
            this.checkBulkDeliveryReportAsync(vbIdTime, null);
        }
        
        /// <remarks/>
        public void checkBulkDeliveryReportAsync(string vbIdTime, object userState) {
            if ((this.checkBulkDeliveryReportOperationCompleted == null)) {
                this.checkBulkDeliveryReportOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckBulkDeliveryReportOperationCompleted);
            }
            this.InvokeAsync("checkBulkDeliveryReport", new object[] {
                        vbIdTime}, this.checkBulkDeliveryReportOperationCompleted, userState);
        }
        
        private void OncheckBulkDeliveryReportOperationCompleted(object arg) {
            if ((this.checkBulkDeliveryReportCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkBulkDeliveryReportCompleted(this, new checkBulkDeliveryReportCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("AuthHeaderValue")]
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:ElbaridTNS/checkAppDetails", RequestNamespace="urn:checkAppDetails", ResponseNamespace="urn:checkAppDetails")]
        [return: System.Xml.Serialization.SoapElementAttribute("appInfo")]
        public AppDetails checkAppDetails(appInput app) {
            object[] results = this.Invoke("checkAppDetails", new object[] {
                        app});
            return ((AppDetails)(results[0]));
        }
        
        /// <remarks/>
        public void checkAppDetailsAsync(appInput app) {
            this.checkAppDetailsAsync(app, null);
        }
        
        /// <remarks/>
        public void checkAppDetailsAsync(appInput app, object userState) {
            if ((this.checkAppDetailsOperationCompleted == null)) {
                this.checkAppDetailsOperationCompleted = new System.Threading.SendOrPostCallback(this.OncheckAppDetailsOperationCompleted);
            }
            this.InvokeAsync("checkAppDetails", new object[] {
                        app}, this.checkAppDetailsOperationCompleted, userState);
        }
        
        private void OncheckAppDetailsOperationCompleted(object arg) {
            if ((this.checkAppDetailsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.checkAppDetailsCompleted(this, new checkAppDetailsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:ElbaridTNS")]
    public partial class AuthHeader : System.Web.Services.Protocols.SoapHeader {
        
        private string usernameField;
        
        private string passwordField;
        
        private string plainField;

        /// <remarks/>
        public string username {
            get {
                return this.usernameField;
            }
            set {
                this.usernameField = value;
            }
        }
        
        /// <remarks/>
        public string password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
        
        /// <remarks/>
        public string plain {
            get {
                return this.plainField;
            }
            set {
                this.plainField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:ElbaridTNS")]
    public partial class Sms {
        
        private string sms_type_idField;
        
        private string unicodeMessageField;
        
        private string phoneNumberField;
        
        private string messageField;
        
        private string priorityField;
        
        private string notifyField;
        
        private string senderIdField;
        
        private string vbAppField;
        
        private string vbIdTimeField;
        
        /// <remarks/>
        public string sms_type_id {
            get {
                return this.sms_type_idField;
            }
            set {
                this.sms_type_idField = value;
            }
        }
        
        /// <remarks/>
        public string unicodeMessage {
            get {
                return this.unicodeMessageField;
            }
            set {
                this.unicodeMessageField = value;
            }
        }
        
        /// <remarks/>
        public string phoneNumber {
            get {
                return this.phoneNumberField;
            }
            set {
                this.phoneNumberField = value;
            }
        }
        
        /// <remarks/>
        public string message {
            get {
                return this.messageField;
            }
            set {
                this.messageField = value;
            }
        }
        
        /// <remarks/>
        public string priority {
            get {
                return this.priorityField;
            }
            set {
                this.priorityField = value;
            }
        }
        
        /// <remarks/>
        public string notify {
            get {
                return this.notifyField;
            }
            set {
                this.notifyField = value;
            }
        }
        
        /// <remarks/>
        public string senderId {
            get {
                return this.senderIdField;
            }
            set {
                this.senderIdField = value;
            }
        }
        
        /// <remarks/>
        public string vbApp {
            get {
                return this.vbAppField;
            }
            set {
                this.vbAppField = value;
            }
        }
        
        /// <remarks/>
        public string vbIdTime {
            get {
                return this.vbIdTimeField;
            }
            set {
                this.vbIdTimeField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:ElbaridTNS")]
    public partial class DeliveryReport {
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:ElbaridTNS")]
    public partial class chkMultiReq {
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:ElbaridTNS")]
    public partial class chkMultiRes {
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:ElbaridTNS")]
    public partial class arrayOfDlrs {
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:ElbaridTNS")]
    public partial class AppDetails {
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3056.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:ElbaridTNS")]
    public partial class appInput {
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void unicastCompletedEventHandler(object sender, unicastCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class unicastCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal unicastCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void broadcastCompletedEventHandler(object sender, broadcastCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class broadcastCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal broadcastCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void multiunicastCompletedEventHandler(object sender, multiunicastCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class multiunicastCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal multiunicastCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void templateSMSCompletedEventHandler(object sender, templateSMSCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class templateSMSCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal templateSMSCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void testAccountCompletedEventHandler(object sender, testAccountCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class testAccountCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal testAccountCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void checkMessageCompletedEventHandler(object sender, checkMessageCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class checkMessageCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal checkMessageCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void checkMultiMessageCompletedEventHandler(object sender, checkMultiMessageCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class checkMultiMessageCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal checkMultiMessageCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void checkDeliveryReportCompletedEventHandler(object sender, checkDeliveryReportCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class checkDeliveryReportCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal checkDeliveryReportCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public DeliveryReport Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((DeliveryReport)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void checkMultiCompletedEventHandler(object sender, checkMultiCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class checkMultiCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal checkMultiCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public chkMultiRes Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((chkMultiRes)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void checkIdOnAllServersCompletedEventHandler(object sender, checkIdOnAllServersCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class checkIdOnAllServersCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal checkIdOnAllServersCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public chkMultiRes Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((chkMultiRes)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void submitDeliveryReceivedCompletedEventHandler(object sender, submitDeliveryReceivedCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class submitDeliveryReceivedCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal submitDeliveryReceivedCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void checkBulkDeliveryReportCompletedEventHandler(object sender, checkBulkDeliveryReportCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class checkBulkDeliveryReportCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal checkBulkDeliveryReportCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public arrayOfDlrs Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((arrayOfDlrs)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    public delegate void checkAppDetailsCompletedEventHandler(object sender, checkAppDetailsCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.3056.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class checkAppDetailsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal checkAppDetailsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public AppDetails Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((AppDetails)(this.results[0]));
            }
        }
    }
}
