namespace PeldeBex.BountyBoard
{
    internal static class DailyRotation
    {
        /// <summary>True on a later day than the last one seen, when rotation is on. A board
        /// that has not seen a day yet (lastDay below 0) does not rotate.</summary>
        public static bool ShouldRotate(int lastDay, int day, bool rotateDaily)
        {
            return rotateDaily && lastDay >= 0 && day > lastDay;
        }
    }
}
