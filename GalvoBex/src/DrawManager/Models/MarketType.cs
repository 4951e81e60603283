/*
 * Names four market types numbered 1 to 4, so zero has no member.
 */
namespace DrawManager.Models
{
    public enum MarketType
    {
        Type1 = 1,
        Type2,
        Type3,
        Type4
    }
}
