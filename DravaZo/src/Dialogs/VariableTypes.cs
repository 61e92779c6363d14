/*
 * Kinds a VariableCreator can have; Workflow is the zero value and so the default.
 */
namespace DravaZo.Dialogs
{
    public enum VariableTypes
    {
        Workflow, System, Global
    }
}
