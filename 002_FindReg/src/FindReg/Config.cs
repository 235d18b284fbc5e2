/*
 * Holds the machine's identity values and serializes them as JSON through Newtonsoft.Json.
 */
namespace FindReg
{
    class Config
    {
        public string model { set; get; }
        public string mtm { set; get; }
        public string sn { set; get; }
        public string manufacturer { set; get; }
        public string pcName { set; get; }
        /// <summary>
        /// Set to 0 for the BIOS query or no source, and 1–6 for the registry fallback that
        /// supplied sn.
        /// </summary>
        public int c { get; set; }
        public string expire { get; set; }

        override public string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

    }
}
