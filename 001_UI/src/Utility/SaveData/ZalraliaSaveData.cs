/*
 * Declares an empty class with no members in this namespace.
 */
using BaseSystem;

namespace Utility.SaveData
{
    public class ZalraliaSaveData
    {
    }
}
