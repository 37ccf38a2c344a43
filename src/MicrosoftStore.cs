/*
 * Probes the Windows environment: package identity through Win32 calls, and elevation and UAC
 * policy through the current token and the registry. It drives Microsoft Store purchases and
 * collections-ID requests by reaching Windows.Services.Store.StoreContext only through reflection.
 * RequestPurchase and GetCollectionsKey first pass GetStoreContext, which requires Windows, a
 * package identity and a resolvable StoreContext type, then start a WinRT async call wrapped in
 * StoreAsyncOperation. The caller blocks in Wait, which polls Status until the operation finishes,
 * fails or times out, then interprets the result with PurchaseStatus and ExtendedErrorMessage.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace BelriLia.Sdk
{
    /// <summary>
    /// Raised when the environment cannot reach the Store at all: wrong OS, no package identity,
    /// missing API or an elevated process. Code holds a fixed identifier such as
    /// STORE_NO_PACKAGE_IDENTITY; Message is human-readable text.
    /// </summary>
    public sealed class StoreUnavailableException : Exception
    {
        public string Code { get; private set; }

        public StoreUnavailableException(string code, string message)
            : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Raised when a Store call cannot start, complete or have its result read; Code values use the
    /// same STORE_ prefix as StoreUnavailableException.
    /// </summary>
    public sealed class StoreOperationException : Exception
    {
        public string Code { get; private set; }

        public StoreOperationException(string code, string message)
            : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Wraps the untyped WinRT async object obtained by reflection; each member goes back through
    /// MicrosoftStore's reflection helpers, so nothing is cached.
    /// </summary>
    public sealed class StoreAsyncOperation
    {
        internal StoreAsyncOperation(object operation)
        {
            Operation = operation;
        }

        public object Operation { get; private set; }

        /// <summary>
        /// Read afresh on every access; it is -1 when the object has no Status property, which
        /// IsDone treats as still running.
        /// </summary>
        public int Status
        {
            get { return MicrosoftStore.OperationStatus(Operation); }
        }

        /// <summary>
        /// True for any of the three terminal states; Wait does not use this and checks each status
        /// itself.
        /// </summary>
        public bool IsDone
        {
            get
            {
                var status = Status;
                return status == MicrosoftStore.AsyncCompleted
                    || status == MicrosoftStore.AsyncCanceled
                    || status == MicrosoftStore.AsyncError;
            }
        }

        /// <summary>
        /// Wait calls this only once Status reports AsyncCompleted.
        /// </summary>
        public object GetResults()
        {
            return MicrosoftStore.CallNoArgs(Operation, "GetResults");
        }

        /// <summary>
        /// Best-effort: any reflection or COM failure is swallowed, so Wait can still raise its own
        /// timeout exception afterwards.
        /// </summary>
        public void Cancel()
        {
            try { MicrosoftStore.CallNoArgs(Operation, "Cancel"); }
            catch (Exception) { }
        }
    }

    public static class MicrosoftStore
    {
        /// <summary>
        /// Mirror the numeric values of the WinRT AsyncStatus enumeration, which OperationStatus
        /// yields as plain integers.
        /// </summary>
        public const int AsyncStarted = 0;
        public const int AsyncCompleted = 1;
        public const int AsyncCanceled = 2;
        public const int AsyncError = 3;

        /// <summary>
        /// Mirror StorePurchaseStatus values; PurchaseStatus maps each to an upper-case string.
        /// </summary>
        public const int PurchaseSucceeded = 0;
        public const int PurchaseAlreadyPurchased = 1;
        public const int PurchaseNotPurchased = 2;
        public const int PurchaseNetworkError = 3;
        public const int PurchaseServerError = 4;

        private const int ErrorInsufficientBuffer = 122;
        private const int AppModelErrorNoPackage = 15700;
        /// <summary>
        /// Assembly-qualified name with ContentType=WindowsRuntime, so Type.GetType can resolve the
        /// WinRT type without a compile-time reference.
        /// </summary>
        private const string StoreContextTypeName = "Windows.Services.Store.StoreContext, Windows.Services.Store, ContentType=WindowsRuntime";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int GetCurrentPackageFamilyName(ref int packageFamilyNameLength, StringBuilder packageFamilyName);

        /// <summary>
        /// Same entry point declared twice: PackageOrigin tries kernelbase.dll first and uses the
        /// kernel32.dll export only when this entry point is not found.
        /// </summary>
        [DllImport("kernelbase.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
        private static extern int GetStagedPackageOrigin(string packageFullName, out int origin);

        [DllImport("kernel32.dll", EntryPoint = "GetStagedPackageOrigin", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
        private static extern int GetStagedPackageOriginFromKernel32(string packageFullName, out int origin);

        public static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// True only when PackageFullName returns a non-empty name, so any failure in that probe
        /// counts as unpackaged.
        /// </summary>
        public static bool IsPackaged()
        {
            return !string.IsNullOrEmpty(PackageFullName());
        }

        public static string PackageFullName()
        {
            if (!IsWindows) { return null; }
            try
            {
                var length = 0;
                // The first call passes zero length and no buffer only to learn the required size;
                // ErrorInsufficientBuffer is the expected reply, with length updated.
                var result = GetCurrentPackageFullName(ref length, null);
                // AppModelErrorNoPackage means the process has no package identity; any other
                // unexpected code also yields null.
                if (result == AppModelErrorNoPackage) { return null; }
                if (result != ErrorInsufficientBuffer) { return null; }
                // Capacity comes from the length written back by the first call; a non-zero result
                // from the second call still yields null.
                var value = new StringBuilder(length);
                result = GetCurrentPackageFullName(ref length, value);
                return result == 0 ? value.ToString() : null;
            }
            catch (Exception) { return null; }
        }

        public static string PackageFamilyName()
        {
            if (!IsWindows) { return null; }
            try
            {
                var length = 0;
                // Same two-call sizing pattern as PackageFullName.
                var result = GetCurrentPackageFamilyName(ref length, null);
                if (result == AppModelErrorNoPackage) { return null; }
                if (result != ErrorInsufficientBuffer) { return null; }
                var value = new StringBuilder(length);
                result = GetCurrentPackageFamilyName(ref length, value);
                return result == 0 ? value.ToString() : null;
            }
            catch (Exception) { return null; }
        }

        public static bool IsElevated()
        {
            if (!IsWindows) { return false; }
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    // Tests the current token for the Administrators role; a token filtered by UAC
                    // does not pass until the process is elevated.
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Compared with GetStagedPackageOrigin's output by IsStorePackage; no other origin value
        /// is named here.
        /// </summary>
        public const int PackageOriginStore = 3;

        /// <summary>GetStagedPackageOrigin；Windows 10 无该 API 时回退 kernel32 导出。</summary>
        public static int? PackageOrigin()
        {
            if (!IsWindows) { return null; }
            // Without a package full name there is nothing to look up, so null is returned before
            // any native call.
            var fullName = PackageFullName();
            if (string.IsNullOrEmpty(fullName)) { return null; }
            try
            {
                int origin;
                // A non-zero return code is treated as no answer and mapped to null rather than an
                // exception.
                return GetStagedPackageOrigin(fullName, out origin) == 0 ? origin : (int?)null;
            }
            catch (EntryPointNotFoundException)
            {
                try
                {
                    int origin;
                    // Any failure in the fallback, including a missing export, also ends in null.
                    return GetStagedPackageOriginFromKernel32(fullName, out origin) == 0 ? origin : (int?)null;
                }
                catch (Exception) { return null; }
            }
            catch (Exception) { return null; }
        }

        public static bool IsStorePackage()
        {
            // A null origin compares unequal to the constant, so unpackaged processes and failed
            // lookups give false.
            return PackageOrigin() == PackageOriginStore;
        }

        public static bool? UacEnabled()
        {
            return ReadUacPolicy("EnableLUA");
        }

        public static bool? FilterAdministratorToken()
        {
            return ReadUacPolicy("FilterAdministratorToken");
        }

        private static bool? ReadUacPolicy(string name)
        {
            if (!IsWindows) { return null; }
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                {
                    // A missing key or missing value gives null, meaning unknown rather than
                    // disabled; a stored 1 gives true and 0 gives false.
                    var value = key == null ? null : key.GetValue(name);
                    // Convert.ToInt32 throws on non-numeric data, which the catch turns into null.
                    return value == null ? (bool?)null : Convert.ToInt32(value) != 0;
                }
            }
            catch (Exception) { return null; }
        }

        public static bool IsBuiltinAdministrator()
        {
            if (!IsWindows) { return false; }
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var sid = identity.User == null ? null : identity.User.Value;
                    // The built-in Administrator account's SID always ends in relative ID 500,
                    // tested here as an ordinal suffix match on the string form.
                    return !string.IsNullOrEmpty(sid) && sid.EndsWith("-500", StringComparison.Ordinal);
                }
            }
            catch (Exception) { return false; }
        }

        public static bool IsStoreAvailable()
        {
            // Only checks that the type resolves and never calls GetDefault, so true here does not
            // guarantee GetStoreContext will succeed.
            if (!IsWindows || !IsPackaged()) { return false; }
            try
            {
                // 只探测 API 是否存在。
                ResolveStoreContextType();
                return true;
            }
            catch (StoreUnavailableException) { return false; }
        }

        /// <summary>诊断用环境快照（不包含密钥）。</summary>
        public static System.Collections.Generic.Dictionary<string, object> DescribeEnvironment()
        {
            // Each entry re-runs its probe, so the package name is looked up several times per
            // call; unknown values appear as null.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                { "windows", IsWindows },
                { "packaged", IsPackaged() },
                { "packageFamilyName", PackageFamilyName() },
                { "packageFullName", PackageFullName() },
                { "packageOrigin", PackageOrigin() },
                { "elevated", IsElevated() },
                { "uacEnabled", UacEnabled() },
                { "filterAdministratorToken", FilterAdministratorToken() },
                { "builtinAdmin", IsBuiltinAdministrator() },
                { "storeAvailable", IsStoreAvailable() },
            };
        }

        private static Type ResolveStoreContextType()
        {
            // throwOnError false makes an unresolvable type come back as null, which is turned
            // into STORE_DEPENDENCY_MISSING.
            var type = Type.GetType(StoreContextTypeName, false);
            if (type == null)
            {
                throw new StoreUnavailableException("STORE_DEPENDENCY_MISSING", "当前系统未提供 Windows.Services.Store（需要 Windows 10 1809 及以上）");
            }
            return type;
        }

        private static object GetStoreContext()
        {
            // Checks run in the order OS, package, type, method, so the first failing condition
            // decides the Code the caller sees.
            if (!IsWindows)
            {
                throw new StoreUnavailableException("STORE_UNSUPPORTED_OS", "微软商店内购仅支持 Windows");
            }
            if (!IsPackaged())
            {
                throw new StoreUnavailableException("STORE_NO_PACKAGE_IDENTITY", "当前进程没有 MSIX 包标识（请使用 Microsoft Store 安装的版本）");
            }
            var type = ResolveStoreContextType();
            // Only the public static parameterless overload is accepted.
            var getDefault = type.GetMethod("GetDefault", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            if (getDefault == null)
            {
                throw new StoreUnavailableException("STORE_CONTEXT_FAILED", "StoreContext.GetDefault 不可用");
            }
            try
            {
                return getDefault.Invoke(null, null);
            }
            catch (Exception ex)
            {
                // Invoke wraps the callee's error in TargetInvocationException; Unwrap recovers
                // the inner message for the text.
                throw new StoreUnavailableException("STORE_CONTEXT_FAILED", "无法初始化 Microsoft Store 上下文：" + Unwrap(ex).Message);
            }
        }

        public static void InitializeWithWindow(object context, IntPtr hwnd)
        {
            if (context == null) { throw new ArgumentNullException("context"); }
            // A zero handle is rejected up front because the payment panel needs an owner window.
            if (hwnd == IntPtr.Zero)
            {
                throw new StoreOperationException("STORE_NO_WINDOW", "缺少窗口句柄，无法打开 Microsoft Store 付款面板");
            }
            // The cast queries the WinRT object for the COM interface declared below; a failed
            // query or Initialize call becomes STORE_WINDOW_INIT_FAILED.
            try
            {
                ((IInitializeWithWindow)context).Initialize(hwnd);
            }
            catch (Exception ex)
            {
                throw new StoreOperationException("STORE_WINDOW_INIT_FAILED", "无法把 Microsoft Store 付款面板绑定到窗口：" + Unwrap(ex).Message);
            }
        }

        public static StoreAsyncOperation RequestPurchase(string storeId, IntPtr hwnd)
        {
            if (string.IsNullOrWhiteSpace(storeId))
            {
                throw new StoreOperationException("STORE_PRODUCT_ID_MISSING", "缺少商店商品 Store ID");
            }
            // Elevation is checked before any Store lookup, so an elevated packaged process gets
            // STORE_ELEVATED rather than a context error.
            if (IsElevated())
            {
                throw new StoreUnavailableException("STORE_ELEVATED", "微软内购不支持以管理员身份运行");
            }
            var context = GetStoreContext();
            // Binding happens before RequestPurchaseAsync is invoked, so the panel it opens has
            // hwnd as its owner.
            InitializeWithWindow(context, hwnd);
            try
            {
                // Matched on the runtime type by a single string parameter; the rethrow clause
                // keeps this method-missing error from being wrapped a second time.
                var method = context.GetType().GetMethod("RequestPurchaseAsync", new Type[] { typeof(string) });
                if (method == null)
                {
                    throw new StoreOperationException("STORE_PURCHASE_START_FAILED", "RequestPurchaseAsync 不可用");
                }
                // Returns as soon as the call starts; the purchase result comes later through Wait
                // and is read with PurchaseStatus.
                return new StoreAsyncOperation(method.Invoke(context, new object[] { storeId }));
            }
            catch (StoreOperationException) { throw; }
            catch (Exception ex)
            {
                throw new StoreOperationException("STORE_PURCHASE_START_FAILED", "无法打开 Microsoft Store 付款面板：" + Unwrap(ex).Message);
            }
        }

        public static StoreAsyncOperation GetCollectionsKey(string serviceTicket, string publisherUserId)
        {
            if (string.IsNullOrWhiteSpace(serviceTicket))
            {
                throw new StoreOperationException("STORE_TICKET_MISSING", "缺少服务端签发的 key ticket");
            }
            if (string.IsNullOrWhiteSpace(publisherUserId))
            {
                throw new StoreOperationException("STORE_PUBLISHER_USER_MISSING", "缺少 publisherUserId");
            }
            // Unlike RequestPurchase, no window is bound and elevation is not checked; only the
            // shared GetStoreContext checks apply.
            var context = GetStoreContext();
            try
            {
                var method = context.GetType().GetMethod(
                    "GetCustomerCollectionsIdAsync",
                    new Type[] { typeof(string), typeof(string) });
                if (method == null)
                {
                    throw new StoreOperationException("STORE_COLLECTIONS_KEY_FAILED", "GetCustomerCollectionsIdAsync 不可用");
                }
                // Arguments follow the parameter order looked up above: serviceTicket first, then
                // publisherUserId.
                return new StoreAsyncOperation(method.Invoke(context, new object[] { serviceTicket, publisherUserId }));
            }
            catch (StoreOperationException) { throw; }
            catch (Exception ex)
            {
                throw new StoreOperationException("STORE_COLLECTIONS_KEY_FAILED", "无法生成 Microsoft Store ID key：" + Unwrap(ex).Message);
            }
        }

        public static object Wait(StoreAsyncOperation operation, int timeoutMs = 10 * 60 * 1000, int pollMs = 100)
        {
            if (operation == null) { throw new ArgumentNullException("operation"); }
            // Defaults to ten minutes, 600,000 ms; a negative timeout is clamped to zero, giving
            // one status check and then cancellation if the operation is still running.
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMs));
            while (true)
            {
                // Status is checked before the deadline, so an operation that completes at the
                // last poll still returns its results.
                var status = operation.Status;
                if (status == AsyncCompleted)
                {
                    try { return operation.GetResults(); }
                    catch (Exception ex)
                    {
                        throw new StoreOperationException("STORE_OPERATION_RESULT_FAILED", "Microsoft Store 操作完成但读取结果失败：" + Unwrap(ex).Message);
                    }
                }
                if (status == AsyncCanceled)
                {
                    throw new StoreOperationException("STORE_OPERATION_CANCELED", "Microsoft Store 操作已取消");
                }
                if (status == AsyncError)
                {
                    // OperationErrorCode yields 0 when no code can be read, so the message may
                    // show HRESULT 0.
                    throw new StoreOperationException("STORE_OPERATION_FAILED", "Microsoft Store 操作失败（HRESULT " + OperationErrorCode(operation.Operation) + "）");
                }
                // An unknown status of -1 is not terminal, so polling continues until this
                // deadline.
                if (DateTime.UtcNow >= deadline)
                {
                    // Cancellation is attempted before throwing so the operation does not keep
                    // running unobserved; Cancel ignores its own failures.
                    operation.Cancel();
                    throw new StoreOperationException("STORE_OPERATION_TIMEOUT", "Microsoft Store 操作超时");
                }
                // Blocks the calling thread; pollMs below 10 is raised to 10, so a pollMs of 0
                // still sleeps 10 ms between checks.
                Thread.Sleep(Math.Max(10, pollMs));
            }
        }

        public static int OperationStatus(object operation)
        {
            var value = ReadProperty(operation, "Status");
            // Convert.ToInt32 accepts a boxed enum, so the WinRT status arrives as its numeric
            // value.
            return value == null ? -1 : Convert.ToInt32(value);
        }

        public static int OperationErrorCode(object operation)
        {
            var value = ReadProperty(operation, "ErrorCode");
            // A missing property and an unconvertible value both give 0.
            try { return value == null ? 0 : Convert.ToInt32(value); }
            catch (Exception) { return 0; }
        }

        public static string PurchaseStatus(object result)
        {
            var value = ReadProperty(result, "Status");
            // A result without a Status property reports UNKNOWN, as does any number outside the
            // five known values.
            if (value == null) { return "UNKNOWN"; }
            int status;
            try { status = Convert.ToInt32(value); }
            catch (Exception) { return SafeName(value); }
            switch (status)
            {
                case PurchaseSucceeded: return "SUCCEEDED";
                case PurchaseAlreadyPurchased: return "ALREADY_PURCHASED";
                case PurchaseNotPurchased: return "NOT_PURCHASED";
                case PurchaseNetworkError: return "NETWORK_ERROR";
                case PurchaseServerError: return "SERVER_ERROR";
                default: return "UNKNOWN";
            }
        }

        public static string ExtendedErrorMessage(object result)
        {
            var extended = ReadProperty(result, "ExtendedError");
            if (extended == null) { return string.Empty; }
            var message = ReadProperty(extended, "Message");
            // Prefers the Message of the ExtendedError object and falls back to its ToString; an
            // absent ExtendedError gives an empty string.
            return message == null ? extended.ToString() : message.ToString();
        }

        internal static object CallNoArgs(object target, string name)
        {
            if (target == null) { throw new ArgumentNullException("target"); }
            var type = target.GetType();
            // Searches the runtime type for a public parameterless instance method, then each
            // implemented interface in GetInterfaces order, taking the first match; this reaches
            // methods exposed only through an interface.
            var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (method == null)
            {
                foreach (var iface in type.GetInterfaces())
                {
                    method = iface.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (method != null) { break; }
                }
            }
            if (method == null)
            {
                // Unlike ReadProperty, a missing member is an error here.
                throw new MissingMethodException(type.FullName, name);
            }
            // Exceptions from the target arrive wrapped in TargetInvocationException; callers pass
            // them through Unwrap.
            return method.Invoke(target, null);
        }

        private static object ReadProperty(object target, string name)
        {
            if (target == null) { return null; }
            var type = target.GetType();
            // Same type-then-interfaces search as CallNoArgs; null comes back for a null target, a
            // missing property or a null value alike, and callers cannot tell these apart.
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
            {
                foreach (var iface in type.GetInterfaces())
                {
                    property = iface.GetProperty(name);
                    if (property != null) { break; }
                }
            }
            if (property == null) { return null; }
            return property.GetValue(target, null);
        }

        private static string SafeName(object value)
        {
            try
            {
                var name = ReadProperty(value, "Name");
                // Any failure while reading falls back to UNKNOWN.
                return name == null ? value.ToString() : name.ToString();
            }
            catch (Exception) { return "UNKNOWN"; }
        }

        private static Exception Unwrap(Exception ex)
        {
            // Peels every nested TargetInvocationException layer. A wrapper around a wrapper
            // around the real error yields that innermost error; a wrapper with no inner exception
            // is returned as is.
            while (ex is TargetInvocationException && ex.InnerException != null) { ex = ex.InnerException; }
            return ex;
        }

        /// <summary>
        /// COM interface identified by its IID; the cast in InitializeWithWindow depends on this
        /// GUID and the IUnknown layout matching the system interface.
        /// </summary>
        [ComImport]
        [Guid("3E68AB12-3EAC-32F6-8687-282E0AA0FFB0")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IInitializeWithWindow
        {
            /// <summary>
            /// Receives the owner window handle for the Store UI.
            /// </summary>
            void Initialize(IntPtr hwnd);
        }
    }
}
