/*
 * Holds the outcome of a LiveClient list call: the parsed array, or an error that Result rethrows.
 */
using System;
using System.ComponentModel;

namespace SkyDriveShow.API.v5
{
    public class LiveOperationEventArgs<T> : AsyncCompletedEventArgs
    {
        private readonly T result;

        public LiveOperationEventArgs(T result, Exception error)
            : base(error, false, null)
        {
            this.result = result;
        }

        /// <summary>
        /// Throws the operation's error, if it failed.
        /// </summary>
        public T Result
        {
            get
            {
                // Throws a TargetInvocationException wrapping Error when it is set; cancellation
                // is never reported here.
                RaiseExceptionIfNecessary();
                return result;
            }
        }
    }
}
