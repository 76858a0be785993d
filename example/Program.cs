using System;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace TorreRio
{
    /// <summary>Does the installer's part: NAME=value sets a property, any other word runs that custom action.</summary>
    public static class Program
    {
        /// <summary>Goes through the arguments in order, then prints every property.</summary>
        public static void Main(string[] args)
        {
            Session session = new Session();
            foreach (string strArg in args)
            {
                int iEquals = strArg.IndexOf('=');
                if (iEquals > 0)
                {
                    session[strArg.Substring(0, iEquals)] = strArg.Substring(iEquals + 1);
                }
                else
                {
                    MethodInfo action = typeof(CustomActions).GetMethods().First(m => m.Name == strArg && m.IsDefined(typeof(CustomActionAttribute)));
                    Console.WriteLine(strArg + ": " + action.Invoke(null, new object[] { session }));
                }
            }
            foreach (var property in session.Properties)
            {
                Console.WriteLine(property.Key + "=" + property.Value);
            }
        }
    }
}
