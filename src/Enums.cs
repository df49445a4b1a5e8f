/*
 * Named value sets for data display formats and attribute kinds.
 */
namespace BTCOM
{
    public enum DataFormat
    {
        ASCII,
        UTF8,
        Dec,
        Hex,
        Bin
    }

    public enum AttributeType
    {
        Service,
        Characteristic,
        Descriptor
    }
}
