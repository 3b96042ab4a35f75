/*
 * Undefined is -1 and the named patrons run 1 to 8, so default(Patron), which is 0, names no
 * member.
 */
namespace BaseSystem
{
    /// <summary>
    /// 依頼主
    /// </summary>
    public enum Patron
    {
        Undefined = -1,
        Gehenna = 1,
        Lucifer = 2,
        Beelzebub = 3,
        Mammon = 4,
        Asmodeus = 5,
        Leviathan = 6,
        Belphegor = 7,
        Satan = 8,
    }
}
