/*
 * Stores a user name, password and remember flag as a serializable object; both strings start
 * empty rather than null.
 */
using JdEicHelpers;
using System;
using System.Xml.Serialization;
using CommonLib.HelperCode;

namespace ControlGradeDesign.HelperCode
{
    [System.Serializable]
    public class UserSettings
    {  
        public string User { get; set; } = string.Empty;
        public string Pass { get; set; } = string.Empty;
        public bool Remember { get; set; }
    }
}
