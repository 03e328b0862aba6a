/*
 * Sends each command-line argument as telemetry: key=value with a numeric value becomes a metric,
 * any other value a property, and an argument lacking '=' a warning; a completion event follows,
 * or a fatal-exception report if anything in the try block throws.
 */
using System;

namespace Telemetry.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            var logger = new Logger();
            logger.SetVersion(typeof(Program).Assembly.GetName().Version.ToString());
            try
            {
                foreach (var arg in args)
                {
                    // The limit of 2 splits at the first '=' only, so "a=b=c" yields key "a" and
                    // value "b=c".
                    var pair = arg.Split(new[] { '=' }, 2);
                    if (pair.Length < 2)
                    {
                        logger.SendWarning("Skipped an argument without '=': " + arg);
                    }
                    else if (double.TryParse(pair[1], out var number))
                    {
                        logger.SendMetric(pair[0], number);
                    }
                    else
                    {
                        logger.SendProperty(pair[0], pair[1]);
                    }
                }
                logger.SendCompleted();
            }
            catch (Exception e)
            {
                logger.SendFatalException(e);
            }
        }
    }
}
