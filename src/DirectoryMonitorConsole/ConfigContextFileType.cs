/*
 * Checks at startup that the running assembly carries the expected public key token and a valid
 * strong-name signature, and throws to stop the process otherwise. ResolveAssembly picks the
 * route: on a runtime whose major version reaches a threshold and that is not Mono, it hands a
 * Base64 token to StrongNameVerifier.Verify, and elsewhere it calls ExtractActivator with the
 * token. Verify compares the token bytes with the executing assembly's own public key token, then
 * asks VerifySignature to check the file on disk. VerifySignature walks the CLR hosting COM
 * objects, from metahost to runtime info to the strong-name interface, calls its signature check,
 * and releases each object in a finally block.
 */
using System;
using System.Text;
using System.Reflection;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace DirectoryMonitorConsole
{
    internal sealed partial class ConfigContextFileType
    {
        private static bool IsRunningOnMono()
        {
            // Mono defines the type Mono.Runtime, so a non-null lookup means the process runs on
            // Mono; on the .NET Framework the lookup returns null.
            return Type.GetType("Mono.Runtime") != null;
        }

        /// <summary>
        /// This is the flat mscoree export of strong-name verification. The two flags and the
        /// result are marshalled as single bytes to match the native BOOLEAN type.
        /// </summary>
        [DllImport("mscoree.dll", EntryPoint = "StrongNameSignatureVerificationEx", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool ExtractActivator(string filePath, [MarshalAs(UnmanagedType.U1)] bool forceVerification, [MarshalAs(UnmanagedType.U1)] ref bool wasVerified);
        internal static void ResolveAssembly()
        {
            // Base64 public key token expected for this assembly; Verify decodes it and compares
            // it byte by byte with the token read from the loaded assembly.
            string assemblyName = "aWlImAWx5vA=";

            // The COM hosting route is taken only when the runtime's major version is at least the
            // threshold from CommandTreeFileType and the process is not on Mono, since
            // CLRCreateInstance and its hosting interfaces belong to the .NET Framework's mscoree.
            if (Environment.Version.Major >= CommandTreeFileType.ExtractActivator(1424))
            {
                if (!IsRunningOnMono())
                {
                    StrongNameVerifier.Verify(assemblyName);
                    // Returning here keeps the fallback call below for the cases where the COM
                    // route was not taken.
                    return;
                }
            }
            // Fallback for older runtimes and for Mono: the token goes to the single-argument
            // ExtractActivator instead of the hosting API.
            ExtractActivator(assemblyName);
        }
        /// <summary>
        /// Groups the COM declarations and GUIDs needed to reach ICLRStrongName through the CLR
        /// hosting API; Verify is the only member callable from outside.
        /// </summary>
        private sealed class StrongNameVerifier
        {
            /// <summary>
            /// The class and interface IDs are built at type initialization from values supplied by
            /// CommandTreeFileType. They are mutable static fields because CLRCreateInstance and
            /// GetInterface take them by ref, and C# rejects passing a readonly field by ref
            /// outside a constructor.
            /// </summary>
            static Guid CLSID_CLRStrongName = new Guid((uint)CommandTreeFileType.ExtractActivator(1540), (ushort)CommandTreeFileType.ExtractActivator(1544), (ushort)CommandTreeFileType.ExtractActivator(1548), (byte)CommandTreeFileType.ExtractActivator(1552), (byte)CommandTreeFileType.ExtractActivator(1556), (byte)CommandTreeFileType.ExtractActivator(1560), (byte)CommandTreeFileType.ExtractActivator(1564), (byte)CommandTreeFileType.ExtractActivator(1568), (byte)CommandTreeFileType.ExtractActivator(1572), (byte)CommandTreeFileType.ExtractActivator(1576), (byte)CommandTreeFileType.ExtractActivator(1580));
            static Guid CLSID_CLRMetaHost = new Guid((uint)CommandTreeFileType.ExtractActivator(1628), (ushort)CommandTreeFileType.ExtractActivator(1632), (ushort)CommandTreeFileType.ExtractActivator(1636), (byte)CommandTreeFileType.ExtractActivator(1640), (byte)CommandTreeFileType.ExtractActivator(1644), (byte)CommandTreeFileType.ExtractActivator(1648), (byte)CommandTreeFileType.ExtractActivator(1652), (byte)CommandTreeFileType.ExtractActivator(1656), (byte)CommandTreeFileType.ExtractActivator(1660), (byte)CommandTreeFileType.ExtractActivator(1664), (byte)CommandTreeFileType.ExtractActivator(1668));
            static Guid IID_ICLRStrongName = new Guid((uint)CommandTreeFileType.ExtractActivator(1584), (ushort)CommandTreeFileType.ExtractActivator(1588), (ushort)CommandTreeFileType.ExtractActivator(1592), (byte)CommandTreeFileType.ExtractActivator(1596), (byte)CommandTreeFileType.ExtractActivator(1600), (byte)CommandTreeFileType.ExtractActivator(1604), (byte)CommandTreeFileType.ExtractActivator(1608), (byte)CommandTreeFileType.ExtractActivator(1612), (byte)CommandTreeFileType.ExtractActivator(1616), (byte)CommandTreeFileType.ExtractActivator(1620), (byte)CommandTreeFileType.ExtractActivator(1624));
            static Guid IID_ICLRMetaHost = new Guid((uint)CommandTreeFileType.ExtractActivator(1672), (ushort)CommandTreeFileType.ExtractActivator(1676), (ushort)CommandTreeFileType.ExtractActivator(1680), (byte)CommandTreeFileType.ExtractActivator(1684), (byte)CommandTreeFileType.ExtractActivator(1688), (byte)CommandTreeFileType.ExtractActivator(1692), (byte)CommandTreeFileType.ExtractActivator(1696), (byte)CommandTreeFileType.ExtractActivator(1700), (byte)CommandTreeFileType.ExtractActivator(1704), (byte)CommandTreeFileType.ExtractActivator(1708), (byte)CommandTreeFileType.ExtractActivator(1712));
            static Guid IID_ICLRRuntimeInfo = new Guid((uint)CommandTreeFileType.ExtractActivator(1716), (ushort)CommandTreeFileType.ExtractActivator(1720), (ushort)CommandTreeFileType.ExtractActivator(1724), (byte)CommandTreeFileType.ExtractActivator(1728), (byte)CommandTreeFileType.ExtractActivator(1732), (byte)CommandTreeFileType.ExtractActivator(1736), (byte)CommandTreeFileType.ExtractActivator(1740), (byte)CommandTreeFileType.ExtractActivator(1744), (byte)CommandTreeFileType.ExtractActivator(1748), (byte)CommandTreeFileType.ExtractActivator(1752), (byte)CommandTreeFileType.ExtractActivator(1756));

            /// <summary>
            /// Entry point of the .NET 4 hosting API; it returns an HRESULT, 0 meaning success, and
            /// writes an interface pointer that the caller must release into instance.
            /// </summary>
            [DllImport("mscoree.dll", EntryPoint = "CLRCreateInstance")]
            private static extern int CLRCreateInstance(ref Guid clsid, ref Guid riid, ref IntPtr instance);

            /// <summary>
            /// Method order mirrors the native vtable: COM calls go by slot, so the parameterless
            /// placeholders only hold positions, and reordering or removing one would make
            /// GetRuntime hit the wrong slot. PreserveSig makes each call return its HRESULT
            /// instead of throwing.
            /// </summary>
            [ComImport]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [Guid("D332DB9E-B9B3-4125-8207-A14884F53216")]
            private interface ICLRMetaHost
            {
                [PreserveSig]
                int GetRuntime(string version, ref Guid riid, out IntPtr runtime);
                [PreserveSig]
                int GetVersionFromFile(string filePath, StringBuilder buffer, ref uint bufferLength);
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
            /// Same slot-order rule as ICLRMetaHost; GetInterface is the one member called here,
            /// and it must stay seventh.
            /// </summary>
            [ComImport]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [Guid("BD39D1D2-BA2F-486a-89B0-B4B0CB466891")]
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
                int GetInterface(ref Guid clsid, ref Guid riid, ref IntPtr instance);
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
            /// Only StrongNameSignatureVerificationEx is called; the twenty placeholders before it
            /// keep it in the slot the native interface expects.
            /// </summary>
            [ComImport]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            [Guid("9FD93CCF-3280-4391-B3A9-96E1CDE77C8D")]
            private interface ICLRStrongName
            {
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
                int StrongNameCompressPublicKey();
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
                /// The native BOOLEAN flags travel as bytes, so 1 means true; wasVerified receives
                /// whether the signature was actually checked and found valid.
                /// </summary>
                [PreserveSig]
                int StrongNameSignatureVerificationEx(string filePath, byte forceVerification, ref byte wasVerified);
                [PreserveSig]
                int StrongNameSignatureVerificationFromImage();
                [PreserveSig]
                int StrongNameTokenFromAssembly();
                [PreserveSig]
                int StrongNameTokenFromAssemblyEx();
                [PreserveSig]
                int StrongNameTokenFromPublicKey();
            }

            /// <summary>
            /// Throws unless the assembly passes both checks. A null or empty token skips the token
            /// comparison, and the signature check then runs whenever the assembly has a location.
            /// Any exception inside the try is captured so the final message can append its text.
            /// </summary>
            static internal void Verify(string publicKeyToken)
            {
                // flag becomes true only when VerifySignature succeeds; every other path leaves it
                // false and ends in the throw at the bottom.
                bool flag = (bool)false;
                Exception exception = null;
                try
                {
                    if (publicKeyToken != null)
                    {
                        if (publicKeyToken.Length > 0)
                        {
                            byte[] publicKeyByteArray = System.Convert.FromBase64String(publicKeyToken);

                            //If the byte array that is retrieved is not equal to null
                            if (publicKeyByteArray != null)
                            {
                                //Get the assembly's public key token
                                byte[] AsseblyPulbicKeyTokenArray = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
                                // Runs over the length of the decoded token, so a token of 8 bytes
                                // compares indexes 0 to 7 with the assembly's token; the first
                                // differing byte throws.
                                for (int i = 0; i < publicKeyByteArray.Length; i += 1)
                                {
                                    if (publicKeyByteArray[i] != AsseblyPulbicKeyTokenArray[i])
                                    {
                                        throw new System.Exception("Public Key mistmatch");
                                    }
                                }
                            }
                        }
                    }
                    //Get the path of the assembly
                    String str = System.Reflection.Assembly.GetExecutingAssembly().Location;

                    //Check for null or empty
                    if (str == null || str.Length == 0)
                    {
                        // An empty location, as for an assembly loaded from a byte array, gives no
                        // file to check on disk, so it counts as failure.
                        flag = false;
                    }
                    else
                    {
                        flag = VerifySignature(str);
                        if (!flag)
                        {
                            // Thrown only to carry a reason into the catch; flag is already false,
                            // so the final throw still happens.
                            throw new System.Exception("Verification via API failed.");
                        }
                    }
                }
                catch (System.Exception e)
                {
                    exception = e;
                }

                // Single exit for all failures: a token mismatch, for example, yields the base
                // message followed by "Public Key mistmatch".
                if (!flag)
                {
                    string message = "Strong name validation for the assembly '" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + "'  failed. Assembly not strong-named or is tampered. ";
                    if (exception != null)
                    {
                        message = message + exception.Message;
                    }
                    throw new System.Exception(message);
                }
            }

            /// <summary>
            /// Returns true only when every hosting call returns HRESULT 0 with a non-null pointer
            /// and the native check reports the file as verified; any failed step falls through to
            /// return false.
            /// </summary>
            static private bool VerifySignature(string assemblyPath)
            {
                ICLRMetaHost metaHost = null;
                ICLRRuntimeInfo runtimeInfo = null;
                ICLRStrongName strongName = null;

                IntPtr ptr;
                
                try
                {
                    ptr = IntPtr.Zero;

                    int hr = CLRCreateInstance(ref CLSID_CLRMetaHost, ref IID_ICLRMetaHost, ref ptr);
                    if (hr == 0)
                    {
                        if (ptr != IntPtr.Zero)
                        {
                            // The runtime-callable wrapper holds its own reference, so the
                            // reference handed back by CLRCreateInstance is released at once; the
                            // wrapper itself is freed in the finally block.
                            metaHost = Marshal.GetObjectForIUnknown(ptr) as ICLRMetaHost;
                            Marshal.Release(ptr);
                            string my_ver = Environment.Version.ToString();
                            // GetRuntime needs the version as "v" plus major.minor.build, so the
                            // revision is cut off: 4.0.30319.42000 becomes v4.0.30319.
                            my_ver = "v" + my_ver.Substring(0, my_ver.LastIndexOf('.'));

                            ptr = IntPtr.Zero;
                            hr = metaHost.GetRuntime(my_ver, ref IID_ICLRRuntimeInfo, out ptr);
                            if (hr == 0)
                            {
                                if (ptr != IntPtr.Zero)
                                {
                                    runtimeInfo = Marshal.GetObjectForIUnknown(ptr) as ICLRRuntimeInfo;
                                    int ur = Marshal.Release(ptr);
                                    
                                    ptr = IntPtr.Zero;

                                    // Asks the loaded runtime for its strong-name object by class
                                    // ID and interface ID, using the same release pattern as the
                                    // two steps before.
                                    hr = runtimeInfo.GetInterface(ref CLSID_CLRStrongName, ref IID_ICLRStrongName, ref ptr);
                                    if (hr == 0 && ptr != IntPtr.Zero)
                                    {
                                        strongName = Marshal.GetObjectForIUnknown(ptr) as ICLRStrongName;
                                        Marshal.Release(ptr);
                                        
                                        byte pfWasVerified = 0;
                                        // The force flag comes from CommandTreeFileType;
                                        // pfWasVerified starts at 0 so it reads as not verified
                                        // unless the native call sets it.
                                        hr = strongName.StrongNameSignatureVerificationEx(assemblyPath, (byte)CommandTreeFileType.ExtractActivator(1520), ref pfWasVerified);

                                        // Success needs both a zero HRESULT and pfWasVerified
                                        // equal to 1; a successful call that reports 0 still
                                        // returns false.
                                        return hr == 0 ? (pfWasVerified == 1)?true:false : false;
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Wrappers are released in reverse order of creation, and only those that were
                    // created, so a failure partway through frees exactly what was obtained.
                    if (strongName != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject((object)strongName);
                        strongName = null;
                    }
                    if (runtimeInfo != null)
                    {
                        int rip = System.Runtime.InteropServices.Marshal.ReleaseComObject((object)runtimeInfo);
                       
                        runtimeInfo = null;
                    }
                    if (metaHost != null)
                    {
                        int xp = System.Runtime.InteropServices.Marshal.ReleaseComObject((object)metaHost);
                      
                        metaHost = null;
                    }
                }
                // Reached when any HRESULT is nonzero or any pointer comes back null.
                return false;
            }
        }
    }
}
