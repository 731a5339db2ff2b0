/*
 * Writes info and error messages to the console, one line each: local time to the millisecond, the
 * level, the logger's name and the message.
 */
using System;

namespace Lib.Log
{
    public class LogWrapper
    {
        private readonly string _name;

        public LogWrapper(string name)
        {
            _name = name;
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        private void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {_name}: {message}");
        }
    }
}
