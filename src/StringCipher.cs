/*
 * Recovers strings by XOR with a 16-byte key read from an embedded resource of the executing
 * assembly. The resource name is itself rebuilt by XOR-ing each character of a stored string with
 * 157. KeyStore's static constructor loads the key the first time Decode touches KeyStore.
 */
using System.IO;
using System.Reflection;

internal sealed class StringCipher
{
	private sealed class KeyStore
	{
		private static readonly ResourceNameProvider resourceNameProvider;

		public static readonly KeyStore Instance;

		private byte[] key;

		private KeyStore()
		{
			Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameProvider.Invoke());
			if (manifestResourceStream != null)
			{
				key = new byte[16];
				manifestResourceStream.Read(key, 0, key.Length);
			}
		}

		public string Decode(string text, int seed)
		{
			int num = text.Length;
			char[] array = text.ToCharArray();
			while ((num -= 1) >= 0)
			{
				// Every character is XORed with the same mask, key[seed & 15] | seed; for example,
				// seed 18 uses key[2] OR 18. Decoding the result again with the same seed returns
				// the original text.
				array[num] = (char)(array[num] ^ (key[seed & 15] | seed));
			}
			return new string(array);
		}

		static KeyStore()
		{
			// The provider must be assigned before Instance is built, because the instance
			// constructor invokes it; in the reverse order the delegate would still be null.
			resourceNameProvider = new ResourceNameProvider(GetResourceName);
			Instance = new KeyStore();
		}
	}

	private delegate string ResourceNameProvider();

	public static string Decode(string text, int seed)
	{
		return KeyStore.Instance.Decode(text, seed);
	}

	public static string GetResourceName()
	{
		char[] array = "ÉóÛ×û".ToCharArray();
		int num = array.Length;
		while ((num -= 1) >= 0)
		{
			array[num] = (char)(array[num] ^ 157);
		}
		return new string(array);
	}
}

/// <summary>
/// Forwards to <see cref="StringCipher.Decode"/>, under the name the callers use
/// </summary>
internal static class a
{
	public static string bol(string text, int seed) => StringCipher.Decode(text, seed);
}
