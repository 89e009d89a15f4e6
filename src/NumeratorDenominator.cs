/*
 * Time-signature parts whose underlying values equal their numbers: numerators 1 to 16 and
 * power-of-two denominators 1 to 64, so int casts keep the number.
 */
namespace Solrivik
{
    public enum Numerator
    {
        _1 = 1,
        _2 = 2,
        _3 = 3,
        _4 = 4,
        _5 = 5,
        _6 = 6,
        _7 = 7,
        _8 = 8,
        _9 = 9,
        _10 = 10,
        _11 = 11,
        _12 = 12,
        _13 = 13,
        _14 = 14,
        _15 = 15,
        _16 = 16
    }
    public enum Denominator
    {
        _1 = 1,
        _2 = 2,
        _4 = 4,
        _8 = 8,
        _16 = 16,
        _32 = 32,
        _64 = 64
    }
}
