/*
 * Lists the kinds of value a field's data can hold.
 */
namespace DravaZo.Integrations
{
    public enum DataTypes
    {
        String,
        Integer,
        Float,
        Double,
        Boolean,
        Date,
        Bytes,
        Number
    }
}
