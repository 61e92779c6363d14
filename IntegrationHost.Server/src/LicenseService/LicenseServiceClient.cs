namespace IntegrationHost.Server.LicenseService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="IntegrationHost.Server.LicenseService.ILicenseService")]
    public interface ILicenseService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/CheckLicense", ReplyAction="http://tempuri.org/ILicenseService/CheckLicenseResponse")]
        System.Guid CheckLicense(string licenseNumber, string version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/CheckLicense", ReplyAction="http://tempuri.org/ILicenseService/CheckLicenseResponse")]
        System.Threading.Tasks.Task<System.Guid> CheckLicenseAsync(string licenseNumber, string version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/CheckLicense2", ReplyAction="http://tempuri.org/ILicenseService/CheckLicense2Response")]
        Res CheckLicense2(string licenseNumber, string version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/CheckLicense2", ReplyAction="http://tempuri.org/ILicenseService/CheckLicense2Response")]
        System.Threading.Tasks.Task<Res> CheckLicense2Async(string licenseNumber, string version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/CheckLicense3", ReplyAction="http://tempuri.org/ILicenseService/CheckLicense3Response")]
        Res CheckLicense3(string licenseNumber, string version, int f);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/CheckLicense3", ReplyAction="http://tempuri.org/ILicenseService/CheckLicense3Response")]
        System.Threading.Tasks.Task<Res> CheckLicense3Async(string licenseNumber, string version, int f);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/CheckWorkflowHostLicense", ReplyAction="http://tempuri.org/ILicenseService/CheckWorkflowHostLicenseResponse")]
        WorkflowHostRes CheckWorkflowHostLicense(string licenseNumber, string version, string instanceId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/CheckWorkflowHostLicense", ReplyAction="http://tempuri.org/ILicenseService/CheckWorkflowHostLicenseResponse")]
        System.Threading.Tasks.Task<WorkflowHostRes> CheckWorkflowHostLicenseAsync(string licenseNumber, string version, string instanceId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/CheckWorkflowHostLicense2", ReplyAction="http://tempuri.org/ILicenseService/CheckWorkflowHostLicense2Response")]
        WorkflowHostRes CheckWorkflowHostLicense2(string licenseNumber, string version, string instanceId, WFU[] wfu);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/CheckWorkflowHostLicense2", ReplyAction="http://tempuri.org/ILicenseService/CheckWorkflowHostLicense2Response")]
        System.Threading.Tasks.Task<WorkflowHostRes> CheckWorkflowHostLicense2Async(string licenseNumber, string version, string instanceId, WFU[] wfu);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/UpdateWorkflowHost", ReplyAction="http://tempuri.org/ILicenseService/UpdateWorkflowHostResponse")]
        void UpdateWorkflowHost(string licenseNumber, string instanceId, string name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/UpdateWorkflowHost", ReplyAction="http://tempuri.org/ILicenseService/UpdateWorkflowHostResponse")]
        System.Threading.Tasks.Task UpdateWorkflowHostAsync(string licenseNumber, string instanceId, string name);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/AddWorkflowToWorkflowHost", ReplyAction="http://tempuri.org/ILicenseService/AddWorkflowToWorkflowHostResponse")]
        int AddWorkflowToWorkflowHost(string licenseNumber, Workflow workflow);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/AddWorkflowToWorkflowHost", ReplyAction="http://tempuri.org/ILicenseService/AddWorkflowToWorkflowHostResponse")]
        System.Threading.Tasks.Task<int> AddWorkflowToWorkflowHostAsync(string licenseNumber, Workflow workflow);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/RemoveWorkflowFromWorkflowHost", ReplyAction="http://tempuri.org/ILicenseService/RemoveWorkflowFromWorkflowHostResponse")]
        int RemoveWorkflowFromWorkflowHost(string licenseNumber, string workflowId, string instanceId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/RemoveWorkflowFromWorkflowHost", ReplyAction="http://tempuri.org/ILicenseService/RemoveWorkflowFromWorkflowHostResponse")]
        System.Threading.Tasks.Task<int> RemoveWorkflowFromWorkflowHostAsync(string licenseNumber, string workflowId, string instanceId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetTrialWorkflowLicense", ReplyAction="http://tempuri.org/ILicenseService/GetTrialWorkflowLicenseResponse")]
        void GetTrialWorkflowLicense(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, int instructions);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetTrialWorkflowLicense", ReplyAction="http://tempuri.org/ILicenseService/GetTrialWorkflowLicenseResponse")]
        System.Threading.Tasks.Task GetTrialWorkflowLicenseAsync(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, int instructions);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetTrialWorkflowLicense2", ReplyAction="http://tempuri.org/ILicenseService/GetTrialWorkflowLicense2Response")]
        void GetTrialWorkflowLicense2(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, string UserDescription, string Reason, int instructions);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetTrialWorkflowLicense2", ReplyAction="http://tempuri.org/ILicenseService/GetTrialWorkflowLicense2Response")]
        System.Threading.Tasks.Task GetTrialWorkflowLicense2Async(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, string UserDescription, string Reason, int instructions);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetDevelopmentLicense", ReplyAction="http://tempuri.org/ILicenseService/GetDevelopmentLicenseResponse")]
        void GetDevelopmentLicense(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, string UserDescription, string Reason);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/GetDevelopmentLicense", ReplyAction="http://tempuri.org/ILicenseService/GetDevelopmentLicenseResponse")]
        System.Threading.Tasks.Task GetDevelopmentLicenseAsync(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, string UserDescription, string Reason);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/JoinPartnerProgram", ReplyAction="http://tempuri.org/ILicenseService/JoinPartnerProgramResponse")]
        void JoinPartnerProgram(string firstName, string lastName, string emailAddress, string company, string rollingCode, string UserDescription, string Reason, string plan, string additionalLicenses, string embeded, string description, string questions);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/JoinPartnerProgram", ReplyAction="http://tempuri.org/ILicenseService/JoinPartnerProgramResponse")]
        System.Threading.Tasks.Task JoinPartnerProgramAsync(string firstName, string lastName, string emailAddress, string company, string rollingCode, string UserDescription, string Reason, string plan, string additionalLicenses, string embeded, string description, string questions);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/PurchaseLicense", ReplyAction="http://tempuri.org/ILicenseService/PurchaseLicenseResponse")]
        void PurchaseLicense(string firstName, string lastName, string emailAddress, string company, string rollingCode, bool IsPartner, bool IsInvoice, string PartnerID, int additionalLicenses, string questions);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/PurchaseLicense", ReplyAction="http://tempuri.org/ILicenseService/PurchaseLicenseResponse")]
        System.Threading.Tasks.Task PurchaseLicenseAsync(string firstName, string lastName, string emailAddress, string company, string rollingCode, bool IsPartner, bool IsInvoice, string PartnerID, int additionalLicenses, string questions);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/PurchaseNonPartnerLicense", ReplyAction="http://tempuri.org/ILicenseService/PurchaseNonPartnerLicenseResponse")]
        void PurchaseNonPartnerLicense(string firstName, string lastName, string emailAddress, string company, string rollingCode, string plan, bool payMonthly, bool IsInvoice, string PartnerID, int additionalWorkflows, string questions);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ILicenseService/PurchaseNonPartnerLicense", ReplyAction="http://tempuri.org/ILicenseService/PurchaseNonPartnerLicenseResponse")]
        System.Threading.Tasks.Task PurchaseNonPartnerLicenseAsync(string firstName, string lastName, string emailAddress, string company, string rollingCode, string plan, bool payMonthly, bool IsInvoice, string PartnerID, int additionalWorkflows, string questions);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class LicenseServiceClient : System.ServiceModel.ClientBase<IntegrationHost.Server.LicenseService.ILicenseService>, IntegrationHost.Server.LicenseService.ILicenseService {
        
        public LicenseServiceClient() : 
                base(LicenseServiceClient.GetDefaultBinding(), LicenseServiceClient.GetDefaultEndpointAddress()) {
            this.Endpoint.Name = EndpointConfiguration.BasicHttpBinding_ILicenseService.ToString();
        }
        
        public LicenseServiceClient(EndpointConfiguration endpointConfiguration) : 
                base(LicenseServiceClient.GetBindingForEndpoint(endpointConfiguration), LicenseServiceClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public LicenseServiceClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(LicenseServiceClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public LicenseServiceClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(LicenseServiceClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public LicenseServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.Guid CheckLicense(string licenseNumber, string version) {
            return base.Channel.CheckLicense(licenseNumber, version);
        }
        
        public System.Threading.Tasks.Task<System.Guid> CheckLicenseAsync(string licenseNumber, string version) {
            return base.Channel.CheckLicenseAsync(licenseNumber, version);
        }
        
        public Res CheckLicense2(string licenseNumber, string version) {
            return base.Channel.CheckLicense2(licenseNumber, version);
        }
        
        public System.Threading.Tasks.Task<Res> CheckLicense2Async(string licenseNumber, string version) {
            return base.Channel.CheckLicense2Async(licenseNumber, version);
        }
        
        public Res CheckLicense3(string licenseNumber, string version, int f) {
            return base.Channel.CheckLicense3(licenseNumber, version, f);
        }
        
        public System.Threading.Tasks.Task<Res> CheckLicense3Async(string licenseNumber, string version, int f) {
            return base.Channel.CheckLicense3Async(licenseNumber, version, f);
        }
        
        public WorkflowHostRes CheckWorkflowHostLicense(string licenseNumber, string version, string instanceId) {
            return base.Channel.CheckWorkflowHostLicense(licenseNumber, version, instanceId);
        }
        
        public System.Threading.Tasks.Task<WorkflowHostRes> CheckWorkflowHostLicenseAsync(string licenseNumber, string version, string instanceId) {
            return base.Channel.CheckWorkflowHostLicenseAsync(licenseNumber, version, instanceId);
        }
        
        public WorkflowHostRes CheckWorkflowHostLicense2(string licenseNumber, string version, string instanceId, WFU[] wfu) {
            return base.Channel.CheckWorkflowHostLicense2(licenseNumber, version, instanceId, wfu);
        }
        
        public System.Threading.Tasks.Task<WorkflowHostRes> CheckWorkflowHostLicense2Async(string licenseNumber, string version, string instanceId, WFU[] wfu) {
            return base.Channel.CheckWorkflowHostLicense2Async(licenseNumber, version, instanceId, wfu);
        }
        
        public void UpdateWorkflowHost(string licenseNumber, string instanceId, string name) {
            base.Channel.UpdateWorkflowHost(licenseNumber, instanceId, name);
        }
        
        public System.Threading.Tasks.Task UpdateWorkflowHostAsync(string licenseNumber, string instanceId, string name) {
            return base.Channel.UpdateWorkflowHostAsync(licenseNumber, instanceId, name);
        }
        
        public int AddWorkflowToWorkflowHost(string licenseNumber, Workflow workflow) {
            return base.Channel.AddWorkflowToWorkflowHost(licenseNumber, workflow);
        }
        
        public System.Threading.Tasks.Task<int> AddWorkflowToWorkflowHostAsync(string licenseNumber, Workflow workflow) {
            return base.Channel.AddWorkflowToWorkflowHostAsync(licenseNumber, workflow);
        }
        
        public int RemoveWorkflowFromWorkflowHost(string licenseNumber, string workflowId, string instanceId) {
            return base.Channel.RemoveWorkflowFromWorkflowHost(licenseNumber, workflowId, instanceId);
        }
        
        public System.Threading.Tasks.Task<int> RemoveWorkflowFromWorkflowHostAsync(string licenseNumber, string workflowId, string instanceId) {
            return base.Channel.RemoveWorkflowFromWorkflowHostAsync(licenseNumber, workflowId, instanceId);
        }
        
        public void GetTrialWorkflowLicense(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, int instructions) {
            base.Channel.GetTrialWorkflowLicense(firstName, lastName, emailAddress, company, existingDravaZoLicenseNumber, rollingCode, instructions);
        }
        
        public System.Threading.Tasks.Task GetTrialWorkflowLicenseAsync(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, int instructions) {
            return base.Channel.GetTrialWorkflowLicenseAsync(firstName, lastName, emailAddress, company, existingDravaZoLicenseNumber, rollingCode, instructions);
        }
        
        public void GetTrialWorkflowLicense2(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, string UserDescription, string Reason, int instructions) {
            base.Channel.GetTrialWorkflowLicense2(firstName, lastName, emailAddress, company, existingDravaZoLicenseNumber, rollingCode, UserDescription, Reason, instructions);
        }
        
        public System.Threading.Tasks.Task GetTrialWorkflowLicense2Async(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, string UserDescription, string Reason, int instructions) {
            return base.Channel.GetTrialWorkflowLicense2Async(firstName, lastName, emailAddress, company, existingDravaZoLicenseNumber, rollingCode, UserDescription, Reason, instructions);
        }
        
        public void GetDevelopmentLicense(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, string UserDescription, string Reason) {
            base.Channel.GetDevelopmentLicense(firstName, lastName, emailAddress, company, existingDravaZoLicenseNumber, rollingCode, UserDescription, Reason);
        }
        
        public System.Threading.Tasks.Task GetDevelopmentLicenseAsync(string firstName, string lastName, string emailAddress, string company, System.Guid existingDravaZoLicenseNumber, string rollingCode, string UserDescription, string Reason) {
            return base.Channel.GetDevelopmentLicenseAsync(firstName, lastName, emailAddress, company, existingDravaZoLicenseNumber, rollingCode, UserDescription, Reason);
        }
        
        public void JoinPartnerProgram(string firstName, string lastName, string emailAddress, string company, string rollingCode, string UserDescription, string Reason, string plan, string additionalLicenses, string embeded, string description, string questions) {
            base.Channel.JoinPartnerProgram(firstName, lastName, emailAddress, company, rollingCode, UserDescription, Reason, plan, additionalLicenses, embeded, description, questions);
        }
        
        public System.Threading.Tasks.Task JoinPartnerProgramAsync(string firstName, string lastName, string emailAddress, string company, string rollingCode, string UserDescription, string Reason, string plan, string additionalLicenses, string embeded, string description, string questions) {
            return base.Channel.JoinPartnerProgramAsync(firstName, lastName, emailAddress, company, rollingCode, UserDescription, Reason, plan, additionalLicenses, embeded, description, questions);
        }
        
        public void PurchaseLicense(string firstName, string lastName, string emailAddress, string company, string rollingCode, bool IsPartner, bool IsInvoice, string PartnerID, int additionalLicenses, string questions) {
            base.Channel.PurchaseLicense(firstName, lastName, emailAddress, company, rollingCode, IsPartner, IsInvoice, PartnerID, additionalLicenses, questions);
        }
        
        public System.Threading.Tasks.Task PurchaseLicenseAsync(string firstName, string lastName, string emailAddress, string company, string rollingCode, bool IsPartner, bool IsInvoice, string PartnerID, int additionalLicenses, string questions) {
            return base.Channel.PurchaseLicenseAsync(firstName, lastName, emailAddress, company, rollingCode, IsPartner, IsInvoice, PartnerID, additionalLicenses, questions);
        }
        
        public void PurchaseNonPartnerLicense(string firstName, string lastName, string emailAddress, string company, string rollingCode, string plan, bool payMonthly, bool IsInvoice, string PartnerID, int additionalWorkflows, string questions) {
            base.Channel.PurchaseNonPartnerLicense(firstName, lastName, emailAddress, company, rollingCode, plan, payMonthly, IsInvoice, PartnerID, additionalWorkflows, questions);
        }
        
        public System.Threading.Tasks.Task PurchaseNonPartnerLicenseAsync(string firstName, string lastName, string emailAddress, string company, string rollingCode, string plan, bool payMonthly, bool IsInvoice, string PartnerID, int additionalWorkflows, string questions) {
            return base.Channel.PurchaseNonPartnerLicenseAsync(firstName, lastName, emailAddress, company, rollingCode, plan, payMonthly, IsInvoice, PartnerID, additionalWorkflows, questions);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        public virtual System.Threading.Tasks.Task CloseAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.BasicHttpBinding_ILicenseService)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.BasicHttpBinding_ILicenseService)) {
                return new System.ServiceModel.EndpointAddress("http://localhost:63930/LicenseService.svc");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.Channels.Binding GetDefaultBinding() {
            return LicenseServiceClient.GetBindingForEndpoint(EndpointConfiguration.BasicHttpBinding_ILicenseService);
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress() {
            return LicenseServiceClient.GetEndpointAddress(EndpointConfiguration.BasicHttpBinding_ILicenseService);
        }
        
        public enum EndpointConfiguration {
            
            BasicHttpBinding_ILicenseService,
        }
    }
}
