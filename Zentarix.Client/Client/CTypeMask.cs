namespace Zentarix
{
namespace Client
{
    internal class CTypeMask
    {
        // Skip the first twelve elementary types
        // (http://msdn.microsoft.com/en-us/library/system.typecode.aspx)
        private long pTypeMask;

        /// <summary>
        /// The mask starts at zero until a value above 0x1000 is set.
        /// </summary>
        internal CTypeMask()
        {
            pTypeMask = 0;
        }

        /// <summary>
        /// To be deprecated
        /// </summary>
        public long TypeMask
        {
            get { return pTypeMask; }
            set
            {
                // Values of 0x1000 or less are ignored and the previous mask is kept.
                if (value > 0x1000L)
                {
                    pTypeMask = value;
                }
            }
        }
    }
}
}
