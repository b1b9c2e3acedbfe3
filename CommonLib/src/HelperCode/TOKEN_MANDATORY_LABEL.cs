/*
 * Internal struct whose only field, Label, holds one SID_AND_ATTRIBUTES value.
 */
using CommonLib.HelperCode;

namespace CommonLib.HelperCode
{
    internal struct TOKEN_MANDATORY_LABEL
    {
        public SID_AND_ATTRIBUTES Label;
    }
}
