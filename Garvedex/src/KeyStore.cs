/*
 * Keeps one API key in the Windows Credential Manager as a generic credential under a fixed target
 * name, through advapi32 calls. Read gives null when no entry exists or it is empty; Save trims
 * the key, deletes the entry when nothing is left, and otherwise writes the key as UTF-16 text.
 */
using System.Runtime.InteropServices;

namespace Garvedex;

// The key lives in the Windows Credential Manager, under this account, instead of a settings file.
public static class KeyStore
{
	const string Target = "Garvedex/anthropic-api-key";

	public static string? Read()
	{
		if (!CredRead(Target, 1, 0, out var pointer)) return null; // CRED_TYPE_GENERIC
		// The memory CredRead handed back is released in the finally, even if marshalling throws.
		try
		{
			var credential = Marshal.PtrToStructure<CREDENTIAL>(pointer);
			// The blob size counts bytes, two per UTF-16 character, so a 100-byte blob gives 50
			// characters.
			return credential.CredentialBlobSize == 0 ? null : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
		}
		finally { CredFree(pointer); }
	}

	public static bool Save(string key)
	{
		key = key.Trim();
		if (key.Length == 0) return CredDelete(Target, 1, 0) || Read() is null; // deleting nothing that was there counts as achieved
		// The unmanaged copy of the key is zeroed before it is freed, in the finally below.
		var blob = Marshal.StringToHGlobalUni(key);
		try
		{
			var credential = new CREDENTIAL { Type = 1, TargetName = Target, CredentialBlob = blob, CredentialBlobSize = (uint)key.Length * 2, Persist = 2 /* local machine */, UserName = "Garvedex" };
			return CredWrite(ref credential, 0);
		}
		finally { Marshal.ZeroFreeGlobalAllocUnicode(blob); }
	}

	/// <summary>
	/// The fields are marshalled in declaration order, so this order has to follow the native
	/// CREDENTIAL layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct CREDENTIAL
	{
		public uint Flags, Type;
		public string TargetName, Comment;
		public long LastWritten;
		public uint CredentialBlobSize;
		public nint CredentialBlob;
		public uint Persist, AttributeCount;
		public nint Attributes;
		public string? TargetAlias, UserName;
	}

	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CredWrite(ref CREDENTIAL credential, uint flags);
	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CredRead(string target, uint type, uint flags, out nint credential);
	[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool CredDelete(string target, uint type, uint flags);
	[DllImport("advapi32.dll")] static extern void CredFree(nint credential);
}
