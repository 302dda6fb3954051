namespace _RRC_Manager
{
    public static class SetupManager
    {
        /// <summary>
        /// Which editor form fits the setup: 1 is SetupForm1, which edits setups of version 1.x
        /// (SWversion[2] is the major number); 0 means no editor knows this version.
        /// </summary>
        public static ushort versionSupported(SetupInfo si)
        {
            if (si.SWversion[2] == 1)
            {
                return 1;
            }
            return 0;
        }
    }
}
