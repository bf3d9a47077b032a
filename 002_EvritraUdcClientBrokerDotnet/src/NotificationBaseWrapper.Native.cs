/*
 * Wraps one native client-broker instance, turning managed calls into native ones and native
 * notifications into managed delegate calls. The constructor creates the instance from a role
 * string. Start connects it with the given details, and SendAndWait sends one command and returns
 * the reply. Two callbacks bring notifications, and requests that need a Result, from native code
 * back to managed delegates. Every managed string passed in is copied to native memory with
 * AllocString and freed with FreeString once the native call returns. _callbackLock serializes
 * registration, and DestructorCleanup turns the callbacks off before it releases the instance and
 * frees the handles.
 */
using System.Runtime.InteropServices;

namespace Evritra.Udc.ClientBroker.Dotnet
{
    /// <summary>
    /// The calls into the native client-broker instance: creating and starting it, sending, the
    /// notification callbacks and the teardown that Dispose runs.
    /// </summary>
    public partial class NotificationBaseWrapper
    {
        public unsafe NotificationBaseWrapper(string role)
        {
            // The lock object exists before any Register or Unregister call can need it.
            _callbackLock = new object();
            // The native copy of role lives only for the Create call and is freed right after it.
            byte* nativeRole = NotificationBase.AllocString(role);
            notificationInstance = NotificationBase.Create(nativeRole);
            NotificationBase.FreeString(nativeRole);
        }

        public unsafe SdkError Start(ConnectionDetails details)
        {
            // A stack struct whose address is handed to Start; the enums go across as ints, so
            // their values must match the native ones.
            Evritra.Udc.ClientBroker.ConnectionDetails nativeDetails;
            nativeDetails.method = (int)details.method;
            nativeDetails.type = (int)details.type;
            nativeDetails.elevation = (int)details.elevation;
            nativeDetails.name = NotificationBase.AllocString(details.name);
            nativeDetails.extensionId = NotificationBase.AllocString(details.extensionId);
            nativeDetails.extensionName = NotificationBase.AllocString(details.extensionName);
            nativeDetails.extensionVersion = NotificationBase.AllocString(details.extensionVersion);
            // The finally block frees all four native strings whether Start returns or throws.
            try
            {
                // The native return code is cast straight to SdkError, whose members take the
                // native NotificationBase constants as their values.
                return (SdkError)NotificationBase.Start(notificationInstance, &nativeDetails);
            }
            finally
            {
                NotificationBase.FreeString(nativeDetails.name);
                NotificationBase.FreeString(nativeDetails.extensionId);
                NotificationBase.FreeString(nativeDetails.extensionName);
                NotificationBase.FreeString(nativeDetails.extensionVersion);
            }
        }

        public unsafe void Stop()
        {
            NotificationBase.Stop(notificationInstance);
        }

        public unsafe Result SendAndWait(Notification item, int timeoutMs)
        {
            Evritra.Udc.ClientBroker.Notification nativeItem;
            nativeItem.command = NotificationBase.AllocString(item.command);
            nativeItem.data = NotificationBase.AllocString(item.data);
            nativeItem.target = NotificationBase.AllocString(item.target);
            // Starts as null so the finally block has a defined value to pass to FreeResult even
            // when SendAndWait throws before assigning it.
            Evritra.Udc.ClientBroker.Result* nativeResult = null;
            try
            {
                nativeResult = NotificationBase.SendAndWait(notificationInstance, &nativeItem, timeoutMs);
                // The reply's strings are read into a managed Result before the finally block
                // frees the native result.
                return ToManaged(nativeResult);
            }
            finally
            {
                NotificationBase.FreeResult(nativeResult);
                NotificationBase.FreeString(nativeItem.command);
                NotificationBase.FreeString(nativeItem.data);
                NotificationBase.FreeString(nativeItem.target);
            }
        }

        public unsafe void RegisterNotificationCallback(NotificationCallback callback)
        {
            lock (_callbackLock)
            {
                _callback = callback;
                // The delegate is stored in a field and kept alive by a GCHandle, so the collector
                // cannot reclaim it while native code holds its function pointer.
                internalCallback = OnNativeNotification;
                // A handle from an earlier registration is freed first, so registering again does
                // not leave an extra handle allocated.
                if (gch.IsAllocated)
                {
                    gch.Free();
                }
                gch = GCHandle.Alloc(internalCallback);
                NotificationBase.SetNotificationCallback(notificationInstance, Marshal.GetFunctionPointerForDelegate(internalCallback));
                _callbackSet = true;
            }
        }

        public unsafe void UnregisterNotificationCallback(NotificationCallback callback)
        {
            lock (_callbackLock)
            {
                // Native code is told to stop calling before _callback is cleared; the GCHandle is
                // not freed here.
                NotificationBase.SetNotificationCallback(notificationInstance, System.IntPtr.Zero);
                _callback = null;
                _callbackSet = false;
            }
        }

        public unsafe void RegisterNotificationCallbackResult(NotificationResultCallback callback)
        {
            lock (_callbackLock)
            {
                // The same pattern as RegisterNotificationCallback, with its own delegate field
                // and its own gchResult handle.
                _callbackResult = callback;
                internalCallbackResult = OnNativeNotificationResult;
                if (gchResult.IsAllocated)
                {
                    gchResult.Free();
                }
                gchResult = GCHandle.Alloc(internalCallbackResult);
                NotificationBase.SetNotificationCallbackResult(notificationInstance, Marshal.GetFunctionPointerForDelegate(internalCallbackResult));
                _callbackSetResult = true;
            }
        }

        public unsafe void UnregisterNotificationCallbackResult(NotificationResultCallback callback)
        {
            lock (_callbackLock)
            {
                // Clears only the result callback; the plain notification callback stays
                // registered.
                NotificationBase.SetNotificationCallbackResult(notificationInstance, System.IntPtr.Zero);
                _callbackResult = null;
                _callbackSetResult = false;
            }
        }

        /// <summary>The destructor body: callbacks off, the native instance stopped and freed, handles freed.</summary>
        private unsafe void DestructorCleanup()
        {
            // Callbacks are turned off before Release, so native code has nothing to call while
            // the instance is torn down.
            UnregisterAllCallbacks();
            if (notificationInstance != null)
            {
                NotificationBase.Release(notificationInstance);
                // Nulling the pointer makes a second cleanup skip Release.
                notificationInstance = null;
            }
            // Handles are freed last, once no native instance is left to call through them.
            FreeGCHandles();
        }

        private unsafe void OnNativeNotification(Evritra.Udc.ClientBroker.Notification* item)
        {
            // The delegate is read once into a local, so a concurrent Unregister that nulls
            // _callback cannot take effect between the null check and the call.
            NotificationCallback callback = _callback;
            if (callback != null)
            {
                callback(ToManaged(item));
            }
        }

        private unsafe Evritra.Udc.ClientBroker.Result* OnNativeNotificationResult(Evritra.Udc.ClientBroker.Result* nativeResult, Evritra.Udc.ClientBroker.Notification* item)
        {
            NotificationResultCallback callback = _callbackResult;
            // With no result callback, or when it returns null, the native result struct goes back
            // unchanged.
            Result result = callback != null ? callback(ToManaged(item)) : null;
            if (result != null)
            {
                // The struct supplied by native code is filled in place, and the three strings
                // allocated here are not freed in this method.
                nativeResult->isSuccess = (byte)(result.isSuccess ? 1 : 0);
                nativeResult->errorCode = result.cppCliMessage.errorCode.errorCode;
                nativeResult->data = NotificationBase.AllocString(result.cppCliMessage.response.data);
                nativeResult->errorMessage = NotificationBase.AllocString(result.cppCliMessage.errorCode.errorMessage);
                nativeResult->errorSource = NotificationBase.AllocString(result.cppCliMessage.errorCode.errorSource);
            }
            return nativeResult;
        }

        private static unsafe Notification ToManaged(Evritra.Udc.ClientBroker.Notification* item)
        {
            return new Notification
            {
                command = NotificationBase.ReadString(item->command),
                data = NotificationBase.ReadString(item->data),
                target = NotificationBase.ReadString(item->target)
            };
        }

        private static unsafe Result ToManaged(Evritra.Udc.ClientBroker.Result* nativeResult)
        {
            Result result = new Result();
            // Any nonzero byte counts as success.
            result.isSuccess = nativeResult->isSuccess != 0;
            result.cppCliMessage.response.data = NotificationBase.ReadString(nativeResult->data);
            result.cppCliMessage.errorCode.errorCode = nativeResult->errorCode;
            result.cppCliMessage.errorCode.errorMessage = NotificationBase.ReadString(nativeResult->errorMessage);
            result.cppCliMessage.errorCode.errorSource = NotificationBase.ReadString(nativeResult->errorSource);
            return result;
        }
    }
}
