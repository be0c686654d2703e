using System;

namespace Ralvira.Data
{
    [Serializable]
    public class VendorGLCode : GLCode
    {
        /// <summary>
        /// Typed as an enum whose members start at 1, so the default 0 matches no named member.
        /// </summary>
        public GLType GLTypeID { get; set; }
    }
}
