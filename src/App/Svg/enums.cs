/*
 * Three integer enums whose members simply equal their ordinals: five, five and four values, each
 * counting from zero.
 */
namespace App.Svg
{
    enum Modes : int
    {
        Step0 = 0,
        Step1 = 1,
        Step2 = 2,
        Step3 = 3,
        Step4 = 4,
    }

    enum EmfToSvg : int
    {
        Level0 = 0,
        Level1 = 1,
        Level2 = 2,
        Level3 = 3,
        Level4 = 4,
    }

    enum Rank : int
    {
        Rank0 = 0,
        Rank1 = 1,
        Rank2 = 2,
        Rank3 = 3,
    }
}
