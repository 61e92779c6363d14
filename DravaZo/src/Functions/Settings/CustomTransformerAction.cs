/*
 * Runs a transformer class supplied outside this library, found by its type name. The type is
 * resolved from CustomTransformerTypeName and created fresh on every Process call. One value is
 * read for each configured parameter, and all of them are passed to the transformer's Transform
 * together with the current activity's message. The parameter and variable lists are built from
 * ParameterAttribute and VariableAttribute on that type. Highlighting checks this action's own
 * source first and then each parameter's source.
 */
using DravaZo.Dialogs;
using DravaZo.Functions.Settings;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class CustomTransformerAction : TransformerAction
    {
        /// <summary>
        /// Keyed by parameter name. CreateParameters and Clone both index by name, so each name has
        /// one entry and a later duplicate replaces the earlier one.
        /// </summary>
        private Dictionary<string, CreateParameterTransformerAction> parameters;

        public CustomTransformerAction()
        {
            parameters = new Dictionary<string, CreateParameterTransformerAction>();
        }
        public string CustomTransformerTypeName { get; set; }
        public string CustomTransformerName { get; set; }

        public override string ToString()
        {
            return CustomTransformerName;
        }

        public Type GetCustomTransformerType()
        {
            // Type.GetType returns null when the name cannot be resolved, which turns into the
            // exception below. Types outside the calling assembly and the core library need an
            // assembly-qualified name.
            var type = Type.GetType(CustomTransformerTypeName);
            if(type == null)
            {
                throw new Exception("Cannot create the type " + CustomTransformerTypeName + ".  Is the containing assembly in the 'Custom Libraries' directory?");
            }

            return type;
        }

        public override void Highlight(string text, MessageSourceDirection direction, Guid setting)
        {
            if (string.IsNullOrEmpty(text))
            {
                IsHighlighted = false;
                return;
            }

            // The base call tests this action's own FromPath. The parameters are searched only
            // when that does not match.
            base.Highlight(text, direction, setting);

            if (IsHighlighted)
            {
                return;
            }

            // Stops at the first parameter whose source path matches. If none match, IsHighlighted
            // is left false by the last assignment.
            foreach (var parameter in Parameters.Values)
            {
                   IsHighlighted = HighlightTextValue(parameter.FromPath, parameter.FromSetting, parameter.FromDirection, text, direction, setting);

                if(IsHighlighted)
                {
                    return;
                }
            }
        }

        public override void Process(WorkflowInstance workflowInstance)
        {
            Type type = GetCustomTransformerType();
            // If the type does not implement ICustomTransformer, 'as' yields null. A type without
            // a public parameterless constructor makes CreateInstance throw before this point.
            var transformer = Activator.CreateInstance(type) as DravaZo.Integrations.ICustomTransformer;
            if (transformer == null)
            {
                throw new Exception("Creating instance of IIntegrationFunctionProvider returned null. " + type.FullName);
            }

            
            // For example, a parameter named "Code" bound to a message path produces
            // values["Code"] holding the text at that path. A variable-direction parameter instead
            // contributes its path with any ${...} placeholders filled in.
            var values = new Dictionary<string, string>();
            foreach(var parameter in Parameters.Values)
            {

                var theValue = GetTheValue(workflowInstance, parameter.FromPath, parameter.FromSetting, parameter.FromDirection, parameter.FromNamespaces);
                values[parameter.ParameterName] = theValue;
            }

            // The transformer works on the current activity's message object itself, along with
            // the parameter values gathered above.
            transformer.Transform(workflowInstance, workflowInstance.CurrentActivityInstance.Message, values);

        }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            
        }

        public void Transform()
        {
        }

        public Dictionary<string, CreateParameterTransformerAction> Parameters { get { return parameters; } }

        public void CreateParameters(Type type)
        {
            // Entries already in Parameters are not cleared. Names found on the type are added or
            // overwritten, and names that are no longer on the type stay.
            var attributes = new List<Attribute>(Attribute.GetCustomAttributes(type, typeof(Integrations.ParameterAttribute)));

            foreach (var attribute in attributes)
            {
                var parameterAttribute = attribute as DravaZo.Integrations.ParameterAttribute;
                if (parameterAttribute != null)
                {
                    Parameters[parameterAttribute.Name] = new CreateParameterTransformerAction(parameterAttribute);
                }
            }
        }

        private Dictionary<string, IVariableCreator> variables;

        /// <summary>
        /// Built once and cached. Later calls return the same dictionary even if
        /// CustomTransformerTypeName changes afterwards. The first call throws if the type cannot
        /// be resolved.
        /// </summary>
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            if(variables != null)
            {
                return variables;
            }

            variables = new Dictionary<string, IVariableCreator>();
            var attributes = new List<Attribute>(Attribute.GetCustomAttributes(GetCustomTransformerType(), typeof(Integrations.VariableAttribute)));

            foreach (var attribute in attributes)
            {
                var variableAttribute = attribute as DravaZo.Integrations.VariableAttribute;
                if(variableAttribute != null)
                {
                    variables[variableAttribute.Name] = new VariableCreator(variableAttribute.Name, variableAttribute.SampleValue, true);
                }
            }

            return variables;
        }

        public override ITransformerAction Clone()
        {
            // base.Clone is a MemberwiseClone, so the clone would share these dictionaries with
            // the original. Both are rebuilt here from cloned entries. When variables is still
            // null, the clone copies that null and builds its own list on first use.
            var clone = (CustomTransformerAction)base.Clone();
            clone.parameters = new Dictionary<string, CreateParameterTransformerAction>();

            foreach(var parameter in parameters.Values)
            {
                clone.parameters[parameter.ParameterName] = (CreateParameterTransformerAction)parameter.Clone();
            }

            if (variables != null)
            {
                clone.variables = new Dictionary<string, IVariableCreator>();
                foreach (var variable in variables.Values)
                {
                    clone.variables[variable.VariableName] = variable.Clone();
                }

            }

            return clone;
        }

        /// <summary>
        /// Left out of JSON because it is derived from CustomTransformerName through ToString.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override string TransformerName { get { return this.ToString(); } }
    }
}
