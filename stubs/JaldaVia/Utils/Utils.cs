// Stand-in for ALNEVIO.JaldaVia.Utils (the maker's library, not to be had): the exception text that a
// failed job sends, and the parameter of a job server webhook.
using System;
using System.Text;

namespace ALNEVIO.JaldaVia.Utils
{
    public static class ExceptionUtils
    {
        public static string GetExceptionInformation(Exception exception, int depth)
        {
            var information = new StringBuilder();
            for (int level = 0; exception != null && level < depth; level++, exception = exception.InnerException)
            {
                information.AppendLine($"{exception.GetType().FullName}: {exception.Message}");
                information.AppendLine(exception.StackTrace);
            }
            return information.ToString();
        }
    }
}

namespace ALNEVIO.JaldaVia.Utils.JSON
{
    public class JSONParameter
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
