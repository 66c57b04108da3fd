namespace ValsaNor
{
    // EggGrow (vanilla, Eggs): requireUnderRoof = true - roofless nests never hatch.
    public static class EggFix
    {
        /// <summary>
        /// Runs per EggGrow instance and clears the roof requirement on that instance only.
        /// </summary>
        public static void NoRoof(EggGrow __instance)
        {
            __instance.m_requireUnderRoof = false;
        }
    }
}
