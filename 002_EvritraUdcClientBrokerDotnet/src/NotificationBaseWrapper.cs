/*
 * Wraps a native notification-base pointer for .NET code. It pairs each managed callback with a
 * Cdecl delegate that native code can call, plus a flag and a GCHandle for each. Disposing runs
 * DestructorCleanup.
 */
using System;
using System.Runtime.InteropServices;

namespace Evritra.Udc.ClientBroker.Dotnet
{
    public partial class NotificationBaseWrapper : IDisposable
    {
        /// <summary>
        /// Cdecl lets native code call this delegate directly; it takes and returns native Result
        /// pointers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate Evritra.Udc.ClientBroker.Result* InternalNotificationCallbackResult(Evritra.Udc.ClientBroker.Result* nativeResult, Evritra.Udc.ClientBroker.Notification* item);

        public delegate void NotificationCallback(Notification item);

        public delegate Result NotificationResultCallback(Notification item);

        public unsafe delegate void InternalNotificationCallback(Evritra.Udc.ClientBroker.Notification* item);

        private unsafe INotificationBase* notificationInstance;

        private object _callbackLock;

        public InternalNotificationCallback internalCallback;

        public NotificationCallback _callback;

        public bool _callbackSet;

        public GCHandle gch;

        public GCHandle gchResult;

        public InternalNotificationCallbackResult internalCallbackResult;

        public NotificationResultCallback _callbackResult;

        public bool _callbackSetResult;

        /// <summary>
        /// Each handle is checked with IsAllocated first, so a handle that was never allocated or
        /// is already freed is skipped.
        /// </summary>
        private void FreeGCHandles()
        {
            if (gch.IsAllocated)
            {
                gch.Free();
            }
            if (gchResult.IsAllocated)
            {
                gchResult.Free();
            }
        }

        private void UnregisterAllCallbacks()
        {
            // Unregisters only when the set flag is true and the delegate is non-null.
            if (_callbackSet && _callback != null)
            {
                UnregisterNotificationCallback(_callback);
            }
            if (_callbackSetResult && _callbackResult != null)
            {
                UnregisterNotificationCallbackResult(_callbackResult);
            }
        }

        public Result SendAndWait(Notification item)
        {
            // Passes 60000 as the wait limit to the two-argument overload.
            return SendAndWait(item, 60000);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // A false argument skips cleanup entirely.
                DestructorCleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because cleanup has already run through Dispose(true).
            GC.SuppressFinalize(this);
        }
    }
}
