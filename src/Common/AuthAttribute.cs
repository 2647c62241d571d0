/*
 * Marks a class or method for authorization; the parameterless form turns the token check on, the
 * bool form sets it explicitly.
 */
using System;

namespace CounsellorBL.Common
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthAttribute : Attribute
    {
        public AuthAttribute()
        {
            TokenCheck = true;
        }

        public AuthAttribute(bool i_bTokenCheck)
        {
            TokenCheck = i_bTokenCheck;
        }

        public bool TokenCheck { get; private set; }
    }
}
