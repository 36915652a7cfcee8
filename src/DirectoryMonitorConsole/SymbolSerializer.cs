/*
 * Checks at startup that the executing assembly carries the expected strong-name identity.
 * ValidateStrongName picks the path. On a non-Mono runtime whose major version reaches a stored
 * threshold, ClrStrongNameVerifier compares the base64 public key token with the assembly's own
 * token. It then asks the CLR hosting COM interfaces, reached from CLRCreateInstance through the
 * meta host and runtime info, to verify the signature of the assembly file. Otherwise the token
 * goes to the one-argument DeployForm. The COM interfaces pad their vtables with reserved slots so
 * that each called method sits at its native position.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace DirectoryMonitorConsole {
  internal sealed partial class SymbolSerializer {
    /// <summary>
    /// Imported from mscoree under its export name; both flags and the result are single bytes,
    /// so they are marshalled as U1 and not as 4-byte BOOLs.
    /// </summary>
    [DllImport("mscoree.dll", EntryPoint = "StrongNameSignatureVerificationEx", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool DeployForm(string filePath, [MarshalAs(UnmanagedType.U1)] bool forceVerification, [MarshalAs(UnmanagedType.U1)] ref bool wasVerified);

    private static bool IsRunningOnMono() {
      // Type.GetType is compared with OutlineScope.fontList, the outcome is turned into 1 or 0,
      // and that is matched against a stored value, so that value decides what the method returns.
      return ((object)Type.GetType("Mono.Runtime") == OutlineScope.fontList ? 1 : 0) == StoreManager.DeployForm(1376);
    }

    internal static void ValidateStrongName() {
      string expectedToken = "aWlImAWx5vA=";
      if (Environment.Version.Major >= StoreManager.DeployForm(1380) && !IsRunningOnMono()) {
        ClrStrongNameVerifier.Verify(expectedToken);
        // Returning here makes the two checks mutually exclusive; the DeployForm call below runs
        // only on the other path.
        return;
      }
      DeployForm(expectedToken);
    }

    private sealed class ClrStrongNameVerifier {
      /// <summary>
      /// The five ids are filled by the static constructor before Verify or VerifyWithRuntime can
      /// read them, and are passed by ref to the COM calls.
      /// </summary>
      private static Guid strongNameClassId;
      private static Guid strongNameInterfaceId;
      private static Guid metaHostClassId;
      private static Guid metaHostInterfaceId;
      private static Guid runtimeInfoInterfaceId;

      [DllImport("mscoree.dll", EntryPoint = "CLRCreateInstance")]
      private static extern int CreateInstance(ref Guid classId, ref Guid interfaceId, ref IntPtr instance);

      static ClrStrongNameVerifier() {
        strongNameClassId = BuildGuid(1496);
        strongNameInterfaceId = BuildGuid(1540);
        metaHostClassId = BuildGuid(1584);
        metaHostInterfaceId = BuildGuid(1628);
        runtimeInfoInterfaceId = BuildGuid(1672);
      }

      /// <summary>
      /// Reads eleven stored values at a stride of four, one for each Guid constructor argument.
      /// For firstIndex 1496 it reads 1496 as the 32-bit part, 1500 and 1504 as the two 16-bit
      /// parts, and 1508 through 1536 as the eight bytes. The constructor's starting indexes are 44
      /// apart, so the ranges meet without overlapping: 1496–1536, then 1540–1580.
      /// </summary>
      private static Guid BuildGuid(int firstIndex) {
        return new Guid(
          (uint)StoreManager.DeployForm(firstIndex),
          (ushort)StoreManager.DeployForm(firstIndex + 4),
          (ushort)StoreManager.DeployForm(firstIndex + 8),
          (byte)StoreManager.DeployForm(firstIndex + 12),
          (byte)StoreManager.DeployForm(firstIndex + 16),
          (byte)StoreManager.DeployForm(firstIndex + 20),
          (byte)StoreManager.DeployForm(firstIndex + 24),
          (byte)StoreManager.DeployForm(firstIndex + 28),
          (byte)StoreManager.DeployForm(firstIndex + 32),
          (byte)StoreManager.DeployForm(firstIndex + 36),
          (byte)StoreManager.DeployForm(firstIndex + 40));
      }

      internal static void Verify(string expectedToken) {
        // The starting values of verified and failure decide the outcome whenever an exception
        // skips the assignments below.
        bool verified = (byte)StoreManager.DeployForm(1444) != 0;
        Exception failure = ActionFactory.fontList;
        try {
          // The token comparison runs only for a non-null token longer than the stored minimum
          // length.
          if (expectedToken != null && expectedToken.Length > StoreManager.DeployForm(1448)) {
            byte[] expectedBytes = Convert.FromBase64String(expectedToken);
            if (expectedBytes != null) {
              byte[] actualBytes = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
              // The loop is bounded by ToolbarManager.DeployForm of the expected bytes; a mismatch
              // throws, is caught below, and skips the runtime signature check.
              for (int index = StoreManager.DeployForm(1452); index < (int)ToolbarManager.DeployForm(expectedBytes); index += StoreManager.DeployForm(1456)) {
                if (expectedBytes[index] != actualBytes[index]) {
                  throw new Exception("Public Key mistmatch");
                }
              }
            }
          }
          string location = Assembly.GetExecutingAssembly().Location;
          // An assembly loaded without a backing file has an empty Location, so there is no file
          // to verify, and the result comes from a stored value instead.
          if (location == null || location.Length == 0) {
            verified = (byte)StoreManager.DeployForm(1460) != 0;
          } else {
            verified = VerifyWithRuntime(location);
            if (!verified) {
              throw new Exception("Verification via API failed.");
            }
          }
        } catch (Exception ex) {
          // Every exception from the try is kept so that its message can be appended to the final
          // error text.
          failure = ex;
        }
        // The decision rests on verified alone; failure only contributes its message to the
        // exception text.
        if (!verified) {
          string message = BitmapEventArgs.DeployForm("Strong name validation for the assembly '", Assembly.GetExecutingAssembly().GetName().Name, "'  failed. Assembly not strong-named or is tampered. ");
          if (failure != null) {
            message = ToolboxCollection.DeployForm(message, failure.Message);
          }
          throw new Exception(message);
        }
      }

      /// <summary>
      /// Walks from the CLR meta host to the runtime info for the running version, then to the
      /// strong-name interface, and verifies the file's signature. Each step proceeds only on a
      /// zero HRESULT and a pointer that passes the ActivatorScope check.
      /// </summary>
      private static bool VerifyWithRuntime(string assemblyPath) {
        ClrMetaHost metaHost = null;
        ClrRuntimeInfo runtimeInfo = null;
        ClrStrongName strongName = null;
        try {
          IntPtr pointer = IntPtr.Zero;
          int result = CreateInstance(ref metaHostClassId, ref metaHostInterfaceId, ref pointer);
          if (result == 0 && ActivatorScope.DeployForm(pointer, IntPtr.Zero)) {
            metaHost = Marshal.GetObjectForIUnknown(pointer) as ClrMetaHost;
            // GetObjectForIUnknown holds its own reference, so the raw pointer is released at
            // once; the wrapper itself is released in the finally block.
            Marshal.Release(pointer);
            string version = Environment.Version.ToString();
            // The runtime name is built as "v" plus the part of Environment.Version before the
            // last occurrence of a stored character.
            version = ToolboxCollection.DeployForm("v", version.Substring(StoreManager.DeployForm(1464), version.LastIndexOf((char)StoreManager.DeployForm(1468))));
            pointer = IntPtr.Zero;
            result = metaHost.GetRuntime(version, ref runtimeInfoInterfaceId, out pointer);
            if (result == 0 && ActivatorScope.DeployForm(pointer, IntPtr.Zero)) {
              runtimeInfo = Marshal.GetObjectForIUnknown(pointer) as ClrRuntimeInfo;
              Marshal.Release(pointer);
              pointer = IntPtr.Zero;
              result = runtimeInfo.GetInterface(ref strongNameClassId, ref strongNameInterfaceId, ref pointer);
              if (result == 0 && ActivatorScope.DeployForm(pointer, IntPtr.Zero)) {
                strongName = Marshal.GetObjectForIUnknown(pointer) as ClrStrongName;
                Marshal.Release(pointer);
                byte wasVerified = (byte)StoreManager.DeployForm(1472);
                result = strongName.VerifySignature(assemblyPath, (byte)StoreManager.DeployForm(1476), ref wasVerified);
                // A nonzero HRESULT means the verification call itself failed, and the result then
                // comes from a stored value.
                if (result != 0) {
                  return StoreManager.DeployForm(1488) != 0;
                }
                // The flag set by the native call is compared with one stored value, and the 0 or
                // 1 outcome with another, so both values decide what counts as verified.
                return ((wasVerified == StoreManager.DeployForm(1480) ? 1 : 0) == StoreManager.DeployForm(1484));
              }
            }
          }
        } finally {
          // Wrappers are released in the reverse order of acquisition; each one is null when its
          // step was never reached.
          if (strongName != null) {
            Marshal.ReleaseComObject(strongName);
            strongName = null;
          }
          if (runtimeInfo != null) {
            Marshal.ReleaseComObject(runtimeInfo);
            runtimeInfo = null;
          }
          if (metaHost != null) {
            Marshal.ReleaseComObject(metaHost);
            metaHost = null;
          }
        }
        // Reached when any HRESULT or pointer check along the chain fails.
        return StoreManager.DeployForm(1492) != 0;
      }

      /// <summary>
      /// Twenty reserved slots come first, so VerifySignature lands at vtable index 20 after the
      /// three IUnknown methods. Removing or reordering any slot would make the call hit a
      /// different native method; PreserveSig returns the HRESULT instead of throwing.
      /// </summary>
      [ComImport]
      [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
      [Guid("9FD93CCF-3280-4391-B3A9-96E1CDE77C8D")]
      private interface ClrStrongName {
        [PreserveSig] int Reserved00();
        [PreserveSig] int Reserved01();
        [PreserveSig] int Reserved02();
        [PreserveSig] int Reserved03();
        [PreserveSig] int Reserved04();
        [PreserveSig] int Reserved05();
        [PreserveSig] int Reserved06();
        [PreserveSig] int Reserved07();
        [PreserveSig] int Reserved08();
        [PreserveSig] int Reserved09();
        [PreserveSig] int Reserved10();
        [PreserveSig] int Reserved11();
        [PreserveSig] int Reserved12();
        [PreserveSig] int Reserved13();
        [PreserveSig] int Reserved14();
        [PreserveSig] int Reserved15();
        [PreserveSig] int Reserved16();
        [PreserveSig] int Reserved17();
        [PreserveSig] int Reserved18();
        [PreserveSig] int Reserved19();
        [PreserveSig] int VerifySignature(string filePath, byte forceVerification, ref byte wasVerified);
        [PreserveSig] int Reserved21();
        [PreserveSig] int Reserved22();
        [PreserveSig] int Reserved23();
        [PreserveSig] int Reserved24();
      }

      /// <summary>
      /// Six reserved slots place GetInterface at index 6; the slots after it pad the rest of the
      /// native vtable.
      /// </summary>
      [ComImport]
      [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
      [Guid("BD39D1D2-BA2F-486a-89B0-B4B0CB466891")]
      private interface ClrRuntimeInfo {
        [PreserveSig] int Reserved00();
        [PreserveSig] int Reserved01();
        [PreserveSig] int Reserved02();
        [PreserveSig] int Reserved03();
        [PreserveSig] int Reserved04();
        [PreserveSig] int Reserved05();
        [PreserveSig] int GetInterface(ref Guid classId, ref Guid interfaceId, ref IntPtr instance);
        [PreserveSig] int Reserved07();
        [PreserveSig] int Reserved08();
        [PreserveSig] int Reserved09();
        [PreserveSig] int Reserved10();
        [PreserveSig] int Reserved11();
      }

      /// <summary>
      /// GetRuntime and GetFileVersion occupy the first two slots, and VerifyWithRuntime calls only
      /// GetRuntime, which hands back its interface pointer through the out parameter.
      /// </summary>
      [ComImport]
      [Guid("D332DB9E-B9B3-4125-8207-A14884F53216")]
      [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
      private interface ClrMetaHost {
        [PreserveSig] int GetRuntime(string version, ref Guid interfaceId, out IntPtr runtime);
        [PreserveSig] int GetFileVersion(string filePath, StringBuilder buffer, ref uint bufferLength);
        [PreserveSig] int Reserved02();
        [PreserveSig] int Reserved03();
        [PreserveSig] int Reserved04();
        [PreserveSig] int Reserved05();
        [PreserveSig] int Reserved06();
      }
    }
  }
}
