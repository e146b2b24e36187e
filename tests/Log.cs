using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The tests bind UDP 1900 and swap Console.Out, so none of them may run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mivotro.UPnP.Tests
{
    /// <summary>
    /// Catches what the library writes to the console while it is alive.
    /// </summary>
    sealed class Log : IDisposable
    {
        private readonly StringWriter _Writer = new StringWriter();
        private readonly TextWriter _Synchronized;
        private readonly TextWriter _Previous = Console.Out;

        public Log()
        {
            _Synchronized = TextWriter.Synchronized(_Writer);
            Console.SetOut(_Synchronized);
        }

        // The synchronized writer locks on itself while it writes.
        public string Text { get { lock (_Synchronized) { return _Writer.ToString(); } } }

        /// <summary>
        /// Waits up to five seconds for a line that matches the pattern to be logged.
        /// </summary>
        public void WaitFor(string pattern)
        {
            for (int i = 0; i < 50 && !Regex.IsMatch(this.Text, pattern); i++) { Thread.Sleep(100); }
            Assert.Matches(pattern, this.Text);
        }

        public void Dispose() { Console.SetOut(_Previous); }
    }
}
