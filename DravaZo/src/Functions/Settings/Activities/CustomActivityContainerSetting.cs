/*
 * Setting for a custom activity whose type is named by CustomActivityTypeName.
 * GetCustomActivityType resolves that name, and the other methods read attributes on the type
 * through reflection. GetInMessage, GetOutMessage and GetVariables cache what they find, while
 * CreateParameters builds the parameter dictionary from any type passed in. The dialog and
 * function provider types are named by strings, and CustomActivityContainer reads Parameters,
 * GetVariables, OutMessage and the response fields at run time.
 */
using System.Collections.Generic;
using DravaZo.Dialogs;
using DravaZo.Functions.Activities;
using DravaZo.Functions.EditorSendingBehaviours;
using DravaZo.Functions.Filters;
using DravaZo.Integrations;
using DravaZo.Functions.Senders;
using DravaZo.Functions.SourceProviders;
using Newtonsoft.Json;
using DravaZo.MessageLog;
using System;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using System.Reflection;

namespace DravaZo.Functions.Settings.Activities
{
    [Serializable]
    public class CustomActivityContainerSetting : SenderWithResponseSetting, ISettingWithVariables
    {
        public CustomActivityContainerSetting()
            : base()
        {
        }


        /// <summary>
        /// Caches for the attribute lookups; a null result is not cached, so a type without the
        /// attribute is read again on each call.
        /// </summary>
        private DravaZo.Integrations.InMessageAttribute tempInMessage = null;
        private DravaZo.Integrations.OutMessageAttribute tempOutMessage = null;

        /// <summary>
        /// variables is filled lazily by GetVariables and then reused, while parameters is only set
        /// by CreateParameters or the Parameters setter.
        /// </summary>
        private Dictionary<string, IVariableCreator> variables;
        private Dictionary<string, CustomActivityParameter> parameters;

        /// <summary>
        /// JsonIgnore keeps these computed members out of the JSON; Details shows the custom
        /// activity name.
        /// </summary>
        [JsonIgnore()]
        public override string Details
        {
            get { return CustomActivityName; }
        }


        [JsonIgnore()]
        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditCustomActivityContainerSetting"; }
        }

        [JsonIgnore()]
        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.Activities.CustomActivityContainer"; }
        }

        public string CustomActivityTypeName { get; set; }

        public string CustomActivityName { get; set; }

        public Type GetCustomActivityType()
        {
            // Type.GetType only searches the calling assembly and the core library unless the name
            // is assembly-qualified, and a null result becomes an exception.
            Type type = Type.GetType(CustomActivityTypeName);

            if (type == null)
            {
                throw new Exception("Cannot create the type "
                   + CustomActivityTypeName + ".  Is the containing assembly in the 'Custom Libraries' directory?");
            }

            return type;
        }


        public DravaZo.Integrations.InMessageAttribute InMessage { get; set; }


        /// <summary>
        /// On first use the attribute is read from the type, which throws if the type cannot be
        /// resolved, and is also stored in the public InMessage property.
        /// </summary>
        public DravaZo.Integrations.InMessageAttribute GetInMessage()
        {
            if (tempInMessage != null)
            {
                return tempInMessage;
            }
            InMessage = (DravaZo.Integrations.InMessageAttribute)System.Attribute.GetCustomAttribute(this.GetCustomActivityType(), typeof(DravaZo.Integrations.InMessageAttribute));
            tempInMessage = InMessage;
            return InMessage;
        }

        public DravaZo.Integrations.OutMessageAttribute OutMessage { get; set; }


        /// <summary>
        /// Works like GetInMessage but for OutMessageAttribute, also filling the OutMessage
        /// property.
        /// </summary>
        public DravaZo.Integrations.OutMessageAttribute GetOutMessage()
        {
            if (tempOutMessage != null)
            {
                return tempOutMessage;
            }
            OutMessage = (DravaZo.Integrations.OutMessageAttribute)System.Attribute.GetCustomAttribute(this.GetCustomActivityType(), typeof(DravaZo.Integrations.OutMessageAttribute));
            tempOutMessage = OutMessage;
            return OutMessage;
        }


        /// <summary>
        /// Only the first call reflects, and later calls return the same dictionary even if
        /// CustomActivityTypeName changes. Each VariableAttribute becomes a VariableCreator whose
        /// sample value is marked as default and whose type stays Workflow. Two attributes with one
        /// name leave the last.
        /// </summary>
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            if (variables != null) { return variables; }

            variables = new Dictionary<string, IVariableCreator>();

            List<System.Attribute> variableAttributes = new List<Attribute>(System.Attribute.GetCustomAttributes(this.GetCustomActivityType(), typeof(DravaZo.Integrations.VariableAttribute)));
            foreach (System.Attribute attribute in variableAttributes)
            {
                DravaZo.Integrations.VariableAttribute variableAttribute = attribute as DravaZo.Integrations.VariableAttribute;
                if (variableAttribute != null)
                {
                    this.variables[variableAttribute.Name] = new Dialogs.VariableCreator(variableAttribute.Name, variableAttribute.SampleValue, true);
                }
            }
            return variables;
        }

        /// <summary>
        /// Null until CreateParameters or the setter runs; CustomActivityContainer.Send iterates
        /// its values.
        /// </summary>
        public Dictionary<string, CustomActivityParameter> Parameters
        {
            get { return parameters; }
            set { this.parameters = value; }
        }


        /// <summary>
        /// Replaces any existing parameters with a new dictionary built from the given type's
        /// ParameterAttribute entries; a later attribute with the same name overwrites an earlier
        /// one.
        /// </summary>
        public void CreateParameters(Type type)
        {
            parameters = new Dictionary<string, CustomActivityParameter>();

            List<System.Attribute> parameterAttributes = new List<Attribute>(System.Attribute.GetCustomAttributes(type, typeof(DravaZo.Integrations.ParameterAttribute)));
            foreach (System.Attribute attribute in parameterAttributes)
            {
                DravaZo.Integrations.ParameterAttribute parameterAttribute = attribute as DravaZo.Integrations.ParameterAttribute;
                if (parameterAttribute != null)
                {
                    this.parameters[parameterAttribute.Name] = new CustomActivityParameter(parameterAttribute);

                }
            }


        }
    }
}
