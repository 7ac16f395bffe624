/*
 * Console entry point: it takes a registration code from the argument that follows any argument
 * containing "-r", and a link code from a lone "scheme:value" argument. It then runs a Loader with
 * both codes unless the constructor already ended in Error, and waits for Enter before exiting.
 */
using System;

namespace TIR_Loader
{
    class Program
    {
        static void Main(String[] args)
        {
            String registerCode = vmRegisterCode(args);
            String CleverCode = vmCleverCode(args);
            Loader _loader = new Loader();
            if(_loader.Status != LoaderStatus.Error)
                _loader.Work(CleverCode, registerCode, null);
            Console.WriteLine("OK"); 
            Console.ReadLine();
        }

        private static string vmCleverCode(string[] args)
        {
            string CleverCode = string.Empty;
            // Only a single argument is read, so a "-r CODE" pair (two arguments) leaves this
            // empty. "tuneintoreading:LINK" gives "LINK", while a value with a second colon splits
            // into three parts and gives empty.
            if(args != null && args.Length == 1)
            {
                string[] arrayClever = args[0].Split(new char[] { ':' });
                if(arrayClever != null && arrayClever.Length == 2)
                {
                    CleverCode = arrayClever[1];
                }
            }
            return CleverCode;
        }

        private static string vmRegisterCode(string[] args)
        {
            string CouponCode = string.Empty;
            for(int i = 0; i < args.Length; i++)
            {
                Console.WriteLine("ARG " + i + ": " + args[i]);
                // Contains, not equality, so any argument holding "-r" takes the argument after it
                // as the code; with several matches the last one wins.
                if(args[i].Contains("-r") && i + 1 < args.Length)
                {
                    string codeToRegister = args[i + 1];
                    Console.WriteLine("Registering code: '{0}'", codeToRegister);
                    CouponCode = codeToRegister;
                }
            }
            return CouponCode;
        }
        
    }
}
