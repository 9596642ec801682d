namespace velreza.Infrastructure
{
    public static class DoubleExtensions
    {
        /// <summary>
        /// Division that gives 0 instead of infinity or NaN when the divisor is 0, e.g. a position
        /// over a duration that is not known yet.
        /// </summary>
        public static double Div(this double numerator, double denominator)
        {
            return denominator == 0 ? 0 : numerator / denominator;
        }
    }
}
