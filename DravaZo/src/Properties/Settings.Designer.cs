namespace DravaZo.Workflow.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.6.0.0")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Mono's settings provider saves the settings that were not changed as blanks, so each is set to its value first.
        /// </summary>
        public override void Save() {
            foreach (global::System.Configuration.SettingsProperty property in this.Properties) {
                this[property.Name] = this[property.Name];
            }
            base.Save();
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Default")]
        public string CurrentMessageHighlighters {
            get {
                return ((string)(this["CurrentMessageHighlighters"]));
            }
            set {
                this["CurrentMessageHighlighters"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30000")]
        public string DefaultEditorTCPSendTimeout {
            get {
                return ((string)(this["DefaultEditorTCPSendTimeout"]));
            }
            set {
                this["DefaultEditorTCPSendTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30000")]
        public string DefaultTCPSendTimeout {
            get {
                return ((string)(this["DefaultTCPSendTimeout"]));
            }
            set {
                this["DefaultTCPSendTimeout"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ForceXPath {
            get {
                return ((bool)(this["ForceXPath"]));
            }
            set {
                this["ForceXPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HL7SenderAllowMultiMessageResponse {
            get {
                return ((bool)(this["HL7SenderAllowMultiMessageResponse"]));
            }
            set {
                this["HL7SenderAllowMultiMessageResponse"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TrimMessageBeforeSending {
            get {
                return ((bool)(this["TrimMessageBeforeSending"]));
            }
            set {
                this["TrimMessageBeforeSending"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Patient")]
        public string MessageListDescriptionField {
            get {
                return ((string)(this["MessageListDescriptionField"]));
            }
            set {
                this["MessageListDescriptionField"] = value;
            }
        }
    }
}
