/*
 * Reads the agent's identity from the local machine in two steps. FetchAgentKeyFromRegistry takes
 * the AgentKey value under HKLM\SOFTWARE\Elrelio\RoarAgent, and FetchAgentCredential uses that key
 * as the target of a generic Windows credential read through CredReadW. The credential's user name
 * becomes the key, and its blob, read as UTF-16, becomes the secret.
 */
using ElrelioAgentShared.Models.Secrets;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ElrelioAgentShared.Services.Secrets
{
    public class CredentialService
    {
        private const uint CRED_TYPE_GENERIC = 1;

        public CredentialService(Session session)
        {
        }

        public string FetchAgentKeyFromRegistry()
        {
            // A missing value yields the empty default and a missing key yields null, while the
            // as-cast turns non-string values into null; all three reach the throw.
            string agentKey = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Elrelio\RoarAgent", "AgentKey", string.Empty) as string;
            if (string.IsNullOrEmpty(agentKey))
            {
                throw new Exception("AgentKey is missing from the registry");
            }
            return agentKey;
        }

        public AgentCredential FetchAgentCredential(string agentKey)
        {
            IntPtr credentialPtr;
            // On failure the pointer is not valid, so the error code recorded through SetLastError
            // is thrown before any marshalling.
            if (!CredRead(agentKey, CRED_TYPE_GENERIC, 0, out credentialPtr))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                Credential credential = (Credential)Marshal.PtrToStructure(credentialPtr, typeof(Credential));
                // CredentialBlobSize counts bytes and the blob holds UTF-16 text, so a 12-byte
                // blob gives a 6-character secret.
                return new AgentCredential
                {
                    AgentKey = credential.UserName,
                    AgentSecret = Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2)
                };
            }
            finally
            {
                // Sits in finally so the buffer allocated by CredRead is released even if
                // marshalling throws.
                CredFree(credentialPtr);
            }
        }

        /// <summary>
        /// Fields must follow the native CREDENTIALW order and sizes, because PtrToStructure copies
        /// the buffer field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public long LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);
    }
}
