// Stand-in for S7netplus (namespace S7.Net), which is not served here. Only the members that the
// project calls.
namespace S7.Net
{
    public enum DataType
    {
        DataBlock = 132
    }
}
