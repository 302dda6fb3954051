namespace _RRC_Manager
{
    /// <summary>
    /// The RRC's setup block: four version bytes, then the setup data.
    /// </summary>
    public class SetupInfo
    {
        public byte[] SWversion;
        public int setupDataLen;
        public byte[] setupData;
    }
}
