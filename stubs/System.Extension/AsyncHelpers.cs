// Stand-in for the outside library System.Extension, which no package registry serves:
// running asynchronous code to completion from synchronous code.
// It is declared in System.Threading.Tasks rather than System.Extension because its only caller,
// src/Edit/GenesyEditSession.cs, imports no outside namespace, only System.* ones.
using System;

namespace System.Threading.Tasks
{
    /// <summary>
    /// Runs asynchronous operations synchronously.
    /// </summary>
    public static class AsyncHelpers
    {
        /// <summary>
        /// Runs the operation on the thread pool, blocks until it completes and returns its result;
        /// its exception, if any, is rethrown as is.
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> operation)
        {
            // The thread pool has no synchronization context, so awaits inside the operation cannot
            // wait for the blocked calling thread.
            return Task.Run(operation).GetAwaiter().GetResult();
        }
    }
}
