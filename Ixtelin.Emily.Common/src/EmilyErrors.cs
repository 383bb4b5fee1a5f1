using System;
using System.Collections.Generic;

namespace Ixtelin.Emily.Common.EmilyErrors
{
    /// <summary>
    /// Maps the error codes that the cloud returns to the program's return codes.
    /// </summary>
    public static class ErrorMessages
    {
        /// <summary>
        /// 3802 is the return code of a server-side failure; 3801 the code that stands for one.
        /// </summary>
        private static readonly Dictionary<string, int> COPRetCodes = new Dictionary<string, int>
        {
            { "3801", 3802 },
            { "3803", 3802 },
            { "1101", 3101 },
            { "1102", 3102 },
            { "1200", 3200 }
        };

        public static bool TryGetCOPRetCode(string errorCode, out int retCode)
        {
            retCode = 0;
            return errorCode != null && COPRetCodes.TryGetValue(errorCode, out retCode);
        }
    }

    public static class EmilyErrorMsg
    {
        /// <summary>
        /// The message shown for a failure: the innermost exception's message.
        /// </summary>
        public static string GetErrorMessage(Exception ex)
        {
            while (ex.InnerException != null)
                ex = ex.InnerException;
            return ex.Message;
        }
    }
}
