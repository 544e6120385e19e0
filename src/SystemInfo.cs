/*
 * Declares an empty SystemInfo class with no members.
 */
namespace Bt_Wpf
{
    public class SystemInfo
    {
    }
}
