/*
 * Checks that ModuleLoadExceptionHandlerException survives a BinaryFormatter round trip with its
 * nested exception. It also checks that the copy's text holds the message and both inner
 * exceptions under their headers.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using CrtImplementationDetails;
using Xunit;

namespace RalraLor.Tests
{
    public class CrtImplementationDetailsTests
    {
        [Fact]
        public void ModuleLoadExceptionHandlerExceptionKeepsTheNestedException()
        {
            var exception = new ModuleLoadExceptionHandlerException("load failed",
                new InvalidOperationException("primary"), new ArgumentException("nested"));

            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, exception);
            // Serialize leaves the stream at its end, so it is rewound here for Deserialize to
            // read from the first byte.
            stream.Position = 0;
            var copy = (ModuleLoadExceptionHandlerException)formatter.Deserialize(stream);

            Assert.Equal("nested", copy.NestedException.Message);
            string text = copy.ToString();
            Assert.Contains("load failed", text);
            // These two assertions pass only if ToString puts a plain line feed after each header
            // and before the exception's own text.
            Assert.Contains("--- Start of primary exception ---\nSystem.InvalidOperationException: primary", text);
            Assert.Contains("--- Start of nested exception ---\nSystem.ArgumentException: nested", text);
        }
    }
}
