/*
 * Checks at startup that the running assembly carries the expected public key token and a valid
 * strong-name signature, and throws if it does not. ValidateStrongName chooses the path. On a
 * non-Mono runtime of major version 4 or later, ImageProvider.Verify compares the executing
 * assembly's token byte by byte with a Base64 token. It then asks the runtime's own strong-name
 * service, reached through a chain of COM objects, to verify the file's signature. Any failure on
 * that path ends as one exception with a combined message. Every other runtime goes to
 * GenerateCondition instead.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace DirectoryMonitorConsole
{
    #region SelectionHelper

    internal sealed partial class SelectionHelper
    {
        /// <summary>
        /// Declares the legacy mscoree export of strong-name verification. The U1 marshalling makes
        /// each bool, and the result, cross as a single byte.
        /// </summary>
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool StrongNameSignatureVerificationEx(String wszFilePath,
            [MarshalAs(UnmanagedType.U1)] bool fForceVerification,
            [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

        /// <summary>
        /// Mono defines the type Mono.Runtime, so finding it by name is enough to tell Mono from
        /// the Microsoft runtime.
        /// </summary>
        private static bool IsMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }

        /// <summary>
        /// Perform strongname validation on the currently executing assembly.
        /// </summary>
        internal static void ValidateStrongName()
        {
            // The expected token is stored in Base64 and is decoded only inside Verify.
            string publicKeyToken = "aWlImAWx5vA=";

            // The COM hosting interfaces used by ImageProvider need a version 4 or later runtime
            // that is not Mono; this method returns right after Verify, so the fallback below
            // never runs on that path.
            if (Environment.Version.Major >= 4)
            {
                if (!IsMono())
                {
                    ImageProvider.Verify(publicKeyToken);
                    return;
                }
            }

            // Runtimes older than version 4, and Mono, end up here with the same token.
            GenerateCondition(publicKeyToken);
        }

        #region Implementation Detail

        /// <summary>
        /// Wraps the runtime's COM strong-name service: the static constructor fills the class and
        /// interface identifiers, Verify checks the token and turns every failure into an
        /// exception, and VerifySignature walks meta host, runtime info and strong-name object.
        /// </summary>
        private sealed class ImageProvider
        {
            /// <summary>
            /// These identifiers are passed by ref to the COM calls, which is why they are static
            /// fields and not constants.
            /// </summary>
            private static Guid CLSID_CLRStrongName;
            private static Guid IID_ICLRStrongName;
            private static Guid CLSID_CLRMetaHost;
            private static Guid IID_ICLRMetaHost;
            private static Guid IID_ICLRRuntimeInfo;

            [DllImport("mscoree.dll")]
            private static extern int CLRCreateInstance(ref Guid clsid, ref Guid riid, ref IntPtr ppInterface);

            static ImageProvider()
            {
                CLSID_CLRStrongName = new Guid(0xB79B0ACD, 0xF5CD, 0x409B, 0xB5, 0xA5, 0xA1,
                    0x62, 0x44, 0x61, 0x0B, 0x92);
                IID_ICLRStrongName = new Guid(0x9FD93CCF, 0x3280, 0x4391, 0xB3, 0xA9, 0x96,
                    0xE1, 0xCD, 0xE7, 0x7C, 0x8D);
                CLSID_CLRMetaHost = new Guid(0x9280188D, 0x0E8E, 0x4867, 0xB3, 0x0C, 0x7F,
                    0xA8, 0x38, 0x84, 0xE8, 0xDE);
                IID_ICLRMetaHost = new Guid(0xD332DB9E, 0xB9B3, 0x4125, 0x82, 0x07, 0xA1,
                    0x48, 0x84, 0xF5, 0x32, 0x16);
                IID_ICLRRuntimeInfo = new Guid(0xBD39D1D2, 0xBA2F, 0x486A, 0x89, 0xB0, 0xB4,
                    0xB0, 0xCB, 0x46, 0x68, 0x91);
            }

            /// <summary>
            /// Throws unless both the token comparison and the signature verification succeed; it
            /// returns normally only when settingsLoaded ends up true.
            /// </summary>
            internal static void Verify(string publicKeyToken)
            {
                bool settingsLoaded = false;
                Exception settingsLoadedException = null;

                try
                {
                    // A null or empty token skips the comparison, and the check then rests on the
                    // signature alone.
                    if (publicKeyToken != null && publicKeyToken.Length > 0)
                    {
                        byte[] publicKeys = System.Convert.FromBase64String(publicKeyToken);

                        if (publicKeys != null)
                        {
                            byte[] pktoken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
                            // The loop runs over the expected token's length and indexes the
                            // assembly's own token at the same positions; any exception here,
                            // including one from indexing, is caught below and added to the final
                            // message.
                            for (int i = 0; i < publicKeys.Length; i++)
                            {
                                if (publicKeys[i] != pktoken[i])
                                    throw new Exception("Public Key mistmatch");
                            }
                        }
                    }

                    string executingAssemblyPath = Assembly.GetExecutingAssembly().Location;
                    // An empty location, as for an assembly loaded from bytes, leaves
                    // settingsLoaded false with no stored exception, so the final message carries
                    // no extra detail.
                    if (String.IsNullOrEmpty(executingAssemblyPath))
                    {
                        // The executing assembly has no location, so it cannot be verified.
                        settingsLoaded = false;
                    }
                    else
                    {
                        settingsLoaded = VerifySignature(executingAssemblyPath);
                        if (!settingsLoaded)
                        {
                            throw new Exception("Verification via API failed.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    settingsLoadedException = ex;
                }

                // The stored exception's text, if any, is appended after the fixed sentence, so
                // the thrown message says both that validation failed and why.
                if (!settingsLoaded)
                {
                    string message = String.Format(
                        "Strong name validation for the assembly '{0}'  failed. Assembly not strong-named or is tampered. ",
                        Assembly.GetExecutingAssembly().GetName().Name);

                    if (settingsLoadedException != null)
                        message += settingsLoadedException.Message;

                    throw new Exception(message);
                }
            }

            /// <summary>
            /// Returns true only when the runtime's strong-name service reports success and
            /// confirms the file was verified; every failed HRESULT or null pointer along the chain
            /// falls through to false.
            /// </summary>
            private static bool VerifySignature(string assemblyPath)
            {
                ICLRMetaHost metaHost = null;
                ICLRRuntimeInfo runtimeInfo = null;
                ICLRStrongName strongName = null;

                try
                {
                    IntPtr pointer = IntPtr.Zero;
                    // A zero HRESULT plus a non-null pointer is the success test used at each of
                    // the three steps.
                    int f = CLRCreateInstance(ref CLSID_CLRMetaHost, ref IID_ICLRMetaHost, ref pointer);
                    if (f == 0 && pointer != IntPtr.Zero)
                    {
                        metaHost = Marshal.GetObjectForIUnknown(pointer) as ICLRMetaHost;
                        // GetObjectForIUnknown gives the wrapper its own reference, so the raw
                        // pointer's reference is released at once and the wrapper alone keeps the
                        // object alive until the finally block.
                        int release = Marshal.Release(pointer);

                        // Ask for the runtime this process runs on, e.g. "v4.0.30319".
                        string runtimeVersion = Environment.Version.ToString();
                        // For example, a runtime version of 4.0.30319.42000 loses everything from
                        // its last dot, giving 4.0.30319 before the v is added.
                        runtimeVersion = "v" + runtimeVersion.Substring(0, runtimeVersion.LastIndexOf('.'));
                        pointer = IntPtr.Zero;
                        f = metaHost.GetRuntime(runtimeVersion, ref IID_ICLRRuntimeInfo, out pointer);

                        if (f == 0 && pointer != IntPtr.Zero)
                        {
                            runtimeInfo = Marshal.GetObjectForIUnknown(pointer) as ICLRRuntimeInfo;
                            int release2 = Marshal.Release(pointer);
                            pointer = IntPtr.Zero;
                            // The runtime info object hands out the strong-name service through
                            // the class and interface identifiers set in the static constructor.
                            f = runtimeInfo.GetInterface(ref CLSID_CLRStrongName, ref IID_ICLRStrongName, ref pointer);

                            if (f == 0 && pointer != IntPtr.Zero)
                            {
                                strongName = Marshal.GetObjectForIUnknown(pointer) as ICLRStrongName;
                                int release3 = Marshal.Release(pointer);

                                byte wasVerified = 0;
                                // The second argument is 1, the value that asks for verification
                                // to be forced; wasVerified receives the service's own verdict as
                                // a byte.
                                f = strongName.StrongNameSignatureVerificationEx(assemblyPath, 1, ref wasVerified);

                                // A zero HRESULT alone is not enough; the service must also set
                                // wasVerified to non-zero.
                                return f == 0 && wasVerified != 0;
                            }
                        }
                    }
                }
                finally
                {
                    // Wrappers are released innermost first, and each one is released only if its
                    // step was reached, so an early failure releases only what was created.
                    if (null != strongName)
                    {
                        Marshal.ReleaseComObject(strongName);
                        strongName = null;
                    }

                    if (null != runtimeInfo)
                    {
                        int iref = Marshal.ReleaseComObject(runtimeInfo);
                        runtimeInfo = null;
                    }
                    if (null != metaHost)
                    {
                        int iref = Marshal.ReleaseComObject(metaHost);
                        metaHost = null;
                    }
                }

                // Reached whenever any step in the chain fails without an exception.
                return false;
            }

            /// <summary>
            /// COM calls go by vtable slot, so members must keep this order; the placeholder
            /// members without parameters only hold the slots before and after GetRuntime.
            /// </summary>
            [ComImport, Guid("D332DB9E-B9B3-4125-8207-A14884F53216"),
            InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface ICLRMetaHost
            {
                [PreserveSig]
                int GetRuntime(String pwzVersion, ref Guid riid, out IntPtr ppRuntime);

                [PreserveSig]
                int GetVersionFromFile(String pwzFilePath, StringBuilder pwzBuffer, ref uint pcchBuffer);

                [PreserveSig]
                int EnumerateInstalledRuntimes();

                [PreserveSig]
                int EnumerateLoadedRuntimes();

                [PreserveSig]
                int RequestRuntimeLoadedNotification();

                [PreserveSig]
                int QueryLegacyV2RuntimeBinding();

                [PreserveSig]
                int ExitProcess();
            }

            /// <summary>
            /// As with the meta host, only GetInterface is called; the other members hold vtable
            /// positions and must not be removed or reordered.
            /// </summary>
            [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
            Guid("BD39D1D2-BA2F-486a-89B0-B4B0CB466891")]
            private interface ICLRRuntimeInfo
            {
                [PreserveSig]
                int GetVersionString();

                [PreserveSig]
                int GetRuntimeDirectory();

                [PreserveSig]
                int IsLoaded();

                [PreserveSig]
                int LoadErrorString();

                [PreserveSig]
                int LoadLibrary();

                [PreserveSig]
                int GetProcAddress();

                [PreserveSig]
                int GetInterface(ref Guid rclsid, ref Guid riid, ref IntPtr ppUnk);

                [PreserveSig]
                int IsLoadable();

                [PreserveSig]
                int SetDefaultStartupFlags();

                [PreserveSig]
                int GetDefaultStartupFlags();

                [PreserveSig]
                int BindAsLegacyV2Runtime();

                [PreserveSig]
                int IsStarted();
            }

            /// <summary>
            /// Only StrongNameSignatureVerificationEx is called, and it works only because every
            /// member before it keeps its slot in this order.
            /// </summary>
            [ComImport(), InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
            Guid("9FD93CCF-3280-4391-B3A9-96E1CDE77C8D")]
            private interface ICLRStrongName
            {
                // This is just a stub... we don't use these methods, just the one we need.
                [PreserveSig]
                int GetHashFromAssemblyFile();

                [PreserveSig]
                int GetHashFromAssemblyFileW();

                [PreserveSig]
                int GetHashFromBlob();

                [PreserveSig]
                int GetHashFromFile();

                [PreserveSig]
                int GetHashFromFileW();

                [PreserveSig]
                int GetHashFromHandle();

                [PreserveSig]
                int StrongNameCompareAssemblies();

                [PreserveSig]
                int StrongNameFreeBuffer();

                [PreserveSig]
                int StrongNameGetBlob();

                [PreserveSig]
                int StrongNameGetBlobFromImage();

                [PreserveSig]
                int StrongNameGetPublicKey();

                [PreserveSig]
                int StrongNameHashSize();

                [PreserveSig]
                int StrongNameKeyDelete();

                [PreserveSig]
                int StrongNameKeyGen();

                [PreserveSig]
                int StrongNameKeyGenEx();

                [PreserveSig]
                int StrongNameKeyInstall();

                [PreserveSig]
                int StrongNameSignatureGeneration();

                [PreserveSig]
                int StrongNameSignatureGenerationEx();

                [PreserveSig]
                int StrongNameSignatureSize();

                [PreserveSig]
                int StrongNameSignatureVerification();

                /// <summary>
                /// The flags cross as bytes here, so the caller passes 1 and reads a non-zero byte
                /// as true.
                /// </summary>
                [PreserveSig]
                int StrongNameSignatureVerificationEx(string wszFilePath,
                    byte fForceVerification, ref byte pfWasVerified);

                [PreserveSig]
                int StrongNameSignatureVerificationFromImage();

                [PreserveSig]
                int StrongNameTokenFromAssembly();

                [PreserveSig]
                int StrongNameTokenFromAssemblyEx();

                [PreserveSig]
                int StrongNameTokenFromPublicKey();
            }
        }

        #endregion
    }

    #endregion
}
