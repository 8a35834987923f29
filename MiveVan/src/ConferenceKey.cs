using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The key that admits to a conference: Length (16) bytes, handed to the native library without
/// a length.
/// </summary>
public class ConferenceKey
{
	public const int Length = 16;

	public ConferenceKey(byte[] key)
	{
		Key = key;
	}

	public byte[] Key { get; private set; }

	/// <summary>
	/// MD5 digest of "userName:password:ssrc:index:time"; the same inputs give the same key.
	/// </summary>
	public static ConferenceKey CreateKey(string userName, string password, uint ssrc, uint index, uint time)
	{
		string text = userName + ":" + password + ":" + ssrc + ":" + index + ":" + time;
		using (MD5 md5 = MD5.Create())
		{
			return new ConferenceKey(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
		}
	}

	public override string ToString()
	{
		return BitConverter.ToString(Key).Replace("-", "").ToLowerInvariant();
	}
}
