/*
 * Holds default head-unit settings and maps difficulty to lane time; for example, difficulty 3
 * gives 1000 - 300 = 700.
 */
namespace Galnovik.Services.HeadUnit
{
    public class HeadUnitValues
    {
        public int[] PuckThresholds = new int[6] { 10, 10, 10, 8, 10, 10 };

        public ushort LaneTimeLength = 1000;

        public static ushort LaneTimeFromDifficulty(int difficulty)
        {
            return (ushort)(1000 - (100 * difficulty));
        }
    }
}
