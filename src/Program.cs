/*
 * Reads ten command-line arguments, converts the port and SSL flag, and sends one mail with its
 * attachment through CMailClient in silent mode, returning exit code 0 on success and 1 on any
 * failure.
 */
using System;

namespace PayrollMailClient
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// 0 - success
        /// 1 - fail
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                if (args == null) return 1;
                if (args.Length != 10) return 1;
                var mailClient = new CMailClient();
                // The last argument goes through a byte first, so "0" disables SSL and "1" enables
                // it; text that is not a number throws and ends in the catch.
                if (!mailClient.SendMail(args[0], Convert.ToInt32(args[1]), args[2], args[3], args[4], args[5],  args[6], 
                    args[7], args[8], Convert.ToBoolean(Convert.ToByte(args[9])), true)) return 1;
                return 0;
            }
            catch
            {
                return 1;
            }
        }
    }
}
