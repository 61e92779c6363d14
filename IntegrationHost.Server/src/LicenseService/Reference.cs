namespace IntegrationHost.Server.LicenseService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Res", Namespace="http://schemas.datacontract.org/2004/07/LicenseService")]
    public class Res {
        
        private bool ForceField;
        
        private System.Guid ResultField;
        
        private string URLField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Force {
            get {
                return this.ForceField;
            }
            set {
                this.ForceField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Result {
            get {
                return this.ResultField;
            }
            set {
                this.ResultField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string URL {
            get {
                return this.URLField;
            }
            set {
                this.URLField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WorkflowHostRes", Namespace="http://schemas.datacontract.org/2004/07/LicenseService")]
    public class WorkflowHostRes {
        
        private System.Guid ResultField;
        
        private string URLField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Result {
            get {
                return this.ResultField;
            }
            set {
                this.ResultField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string URL {
            get {
                return this.URLField;
            }
            set {
                this.URLField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WFU", Namespace="http://schemas.datacontract.org/2004/07/LicenseService")]
    public class WFU {
        
        private int CField;
        
        private string WIDField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int C {
            get {
                return this.CField;
            }
            set {
                this.CField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string WID {
            get {
                return this.WIDField;
            }
            set {
                this.WIDField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Workflow", Namespace="http://schemas.datacontract.org/2004/07/LicenseService")]
    public class Workflow {
        
        private string InstanceIdField;
        
        private string NameField;
        
        private string WorkflowIdField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string InstanceId {
            get {
                return this.InstanceIdField;
            }
            set {
                this.InstanceIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name {
            get {
                return this.NameField;
            }
            set {
                this.NameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string WorkflowId {
            get {
                return this.WorkflowIdField;
            }
            set {
                this.WorkflowIdField = value;
            }
        }
    }
}
