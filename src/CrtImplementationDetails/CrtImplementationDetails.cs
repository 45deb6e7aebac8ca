/*
 * Defines the exceptions used when a module fails to load, plus a process-wide registry of cleanup
 * callbacks that run at shutdown. ModuleLoadExceptionHandlerException pairs a primary failure,
 * kept as InnerException, with a second failure raised while handling it, and carries both through
 * serialization and ToString. ModuleUninitializer is a singleton Stack created on first use. It
 * subscribes to the current domain's DomainUnload and ProcessExit events. AddHandler pushes
 * callbacks and the unload handler invokes them newest first, with both sides serialized on one
 * static lock.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace CrtImplementationDetails
{
    /// <summary>
    /// Because this class is named Exception, any unqualified Exception inside this namespace
    /// refers to it, which is why the other types here spell out System.Exception.
    /// </summary>
    [Serializable]
    internal class Exception : System.Exception
    {
        protected Exception(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
        public Exception(string message, System.Exception innerException) : base(message, innerException) { }
        public Exception(string message) : base(message) { }
    }

    [Serializable]
    internal class ModuleLoadException : System.Exception
    {
        public const string Nested =
            "A nested exception occurred after the primary exception that caused the C++ " +
            "module to fail to load.\n";

        protected ModuleLoadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
        public ModuleLoadException(string message, System.Exception innerException) : base(message, innerException) { }
        public ModuleLoadException(string message) : base(message) { }
    }

    /// <summary>
    /// The primary exception travels as InnerException and the second failure as NestedException,
    /// and ToString prints each in its own delimited block.
    /// </summary>
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        // Layout used by ToString() to print the primary and the nested exception.
        private const string formatString =
            "\n{0}: {1}\n" +
            "--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n" +
            "--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private System.Exception nestedException = null;

        protected ModuleLoadExceptionHandlerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            // Reads the key written by GetObjectData; the two key strings must stay identical,
            // since SerializationInfo.GetValue throws when the named member is missing.
            this.NestedException = (System.Exception)info.GetValue("NestedException", typeof(System.Exception));
        }

        public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException)
            : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public System.Exception NestedException
        {
            get { return this.nestedException; }
            set { this.nestedException = value; }
        }

        // Formats the type, the message, the primary (inner) exception and the nested exception.
        public override string ToString()
        {
            string innerExceptionMessage;
            string nestedExceptionMessage;

            // Each absent exception yields an empty string, so its delimited block is still
            // printed, with nothing between the start and end markers.
            if (this.InnerException != null)
            {
                innerExceptionMessage = this.InnerException.ToString();
            }
            else
            {
                innerExceptionMessage = string.Empty;
            }

            if (this.NestedException != null)
            {
                nestedExceptionMessage = this.NestedException.ToString();
            }
            else
            {
                nestedExceptionMessage = string.Empty;
            }

            // Placeholders map in order: {0} the runtime type, {1} Message, {2} the primary
            // exception text, {3} the nested exception text.
            return string.Format(formatString, 
                this.GetType(), 
                this.Message != null ? this.Message : string.Empty,
                innerExceptionMessage != null ? innerExceptionMessage : string.Empty,
                nestedExceptionMessage != null ? nestedExceptionMessage : string.Empty);
        }

        // Serializes the base exception data together with the nested exception.
        [System.Security.SecurityCritical]
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored with the declared type System.Exception under the same name the deserializing
            // constructor reads back.
            info.AddValue("NestedException", this.NestedException, typeof(System.Exception));
        }
    }

    // Stack of cleanup handlers that are run when the application domain unloads
    // or the process exits.
    internal class ModuleUninitializer : System.Collections.Stack
    {
        // Guards access to the handler stack.
        private static object @lock = new object();

        // Single instance that registers for the unload events.
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        // Pushes a cleanup handler onto the stack under the lock.
        [System.Security.SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // The lock is acquired inside the try with lockTaken, so the finally releases it only
            // if Enter actually took it, even when the thread is interrupted between the two.
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                System.Threading.Monitor.Enter(@lock, ref lockTaken);

                // Prepares the handler's code ahead of time so it can run from the unload path
                // without further compilation; the handler is then pushed on top, making it the
                // first to run.
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
                base.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(@lock);
                }
            }
        }

        [System.Security.SecurityCritical]
        static ModuleUninitializer()
        {
        }

        // Registers SingletonDomainUnload for domain unload and process exit.
        [System.Security.SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);

            // The same delegate is subscribed to both events, so SingletonDomainUnload runs once
            // for each of them that the runtime raises.
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        // Invokes every registered cleanup handler under the lock.
        [System.Runtime.ConstrainedExecution.PrePrepareMethod]
        [System.Security.SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                System.Threading.Monitor.Enter(@lock, ref lockTaken);

                // A Stack enumerates from the most recently pushed item down, so handlers run in
                // reverse order of registration; they are not popped, so they stay on the stack
                // afterwards.
                System.Collections.IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                    }
                }
                finally
                {
                    // Disposes the enumerator if it is disposable, even when a handler throws;
                    // that exception still propagates once the outer finally has released the
                    // lock.
                    System.IDisposable disposable = enumerator as System.IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(@lock);
                }
            }
        }
    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : System.Exception
    {
        /// <summary>
        /// Carries no message of its own; besides the serialization constructor, only the
        /// parameterless one is offered.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        public OpenMPWithMultipleAppdomainsException() : base() { }
    }

}
