/*
 * Computes a response hash for an authorization challenge in three MD5 rounds. The first round
 * hashes a binary buffer of password, user name and fixed nonce values. Its hex form is joined
 * with user name and realm for the second round, and that hex result is joined with the unquoted
 * authorization key for the third. Every round reuses one MD5 instance, and each intermediate hash
 * is written as 32 lowercase hex characters.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class Md5Maker
{
 
    public Md5Maker() 
    {
        
    }


    public string CalculateAutorizationHash(string autorizationKey, string userName, string password, string realm) 
    {
        using (MD5 md5Hash = MD5.Create())
            {
                // offset walks through the buffer as each part is copied in, and it ends equal to
                // the buffer length.
                int offset = 0;

                UInt32 nonce = 0;
                Byte nonceCounter = 0;
            
                UInt32 nonceCount = 0xffffffff;

                // ASCII encoding turns non-ASCII characters into '?', while the later rounds use UTF-8.
                byte[] userNameBytes = Encoding.ASCII.GetBytes(userName);
                byte[] passwordBytes = Encoding.ASCII.GetBytes(password);
                byte[] nonceBytes = BitConverter.GetBytes(nonce);
                // BitConverter writes both 4-byte values in the machine's byte order.
                byte[] nonceCountBytes = BitConverter.GetBytes(nonceCount);
            
                // The buffer holds the password, the user name, 4 nonce bytes, one counter byte
                // and 4 count bytes. For password "ab" and user "u" that is 2 + 1 + 4 + 1 + 4 = 12
                // bytes.
                byte[] buffer = new byte[passwordBytes.Length + userNameBytes.Length + nonceBytes.Length + 1 + nonceCountBytes.Length];

                Buffer.BlockCopy(passwordBytes, 0, buffer, offset, passwordBytes.Length);
                offset += passwordBytes.Length;
            
                Buffer.BlockCopy(userNameBytes, 0, buffer, offset, userNameBytes.Length);
                offset += userNameBytes.Length;
            
                Buffer.BlockCopy(nonceBytes, 0, buffer, offset, nonceBytes.Length);
                offset += nonceBytes.Length;
            
                Buffer.SetByte(buffer, offset, nonceCounter);
                offset++;
            
                Buffer.BlockCopy(nonceCountBytes, 0, buffer, offset, nonceCountBytes.Length);
                offset += nonceCountBytes.Length;
            
                byte[] pwAndUnHash = md5Hash.ComputeHash(buffer);
            
                // The second-round input is "user:realm:" followed by the 32 hex digits of the
                // first hash.
                StringBuilder sb1 = new StringBuilder();
                sb1.Append(userName);
                sb1.Append(":");
                sb1.Append(realm);
                sb1.Append(":");

                for (int i = 0; i < pwAndUnHash.Length; i++)
                    sb1.Append(pwAndUnHash[i].ToString("x2"));

                string pwAndUnHashString = CalculateMd5Hash(md5Hash, sb1.ToString());
            
                StringBuilder sb2 = new StringBuilder();
                sb2.Append(pwAndUnHashString);
                sb2.Append(":");
                sb2.Append(UnquoteAuthkey(autorizationKey));
            
                string hashPw = CalculateMd5Hash(md5Hash, sb2.ToString());

                // Return the hash to be used in the authorization header's response field 
                return hashPw;
        }
    }
 
    /// <summary>
    /// Splits the key on ':'. With fewer than five parts the key is returned as is. Otherwise,
    /// double quotes are removed from the first and third parts, the second, fourth and fifth are
    /// kept, and any parts after the fifth are dropped. Example: "a":1:"b":2:3:4 becomes a:1:b:2:3.
    /// </summary>
    private string UnquoteAuthkey(string key) 
    {
        Regex regEx = new Regex("\"");
        string[] strArr = key.Split(':');
        
        if(strArr.Length < 5)
            return key;
        
        StringBuilder sb = new StringBuilder();
        sb.Append(regEx.Replace(strArr[0], string.Empty));
        sb.Append(":");
        sb.Append(strArr[1]);
        sb.Append(":");
        sb.Append(regEx.Replace(strArr[2], string.Empty));
        sb.Append(":");
        sb.Append(strArr[3]);
        sb.Append(":");
        sb.Append(strArr[4]);

        return  sb.ToString();
    }        
 
    private string CalculateMd5Hash(MD5 md5Hash, string input) 
    {

        // Convert the input string to a byte array and compute the hash. 
        byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

        // Create a new StringBuilder to collect the bytes 
        // and create a string.
        StringBuilder sBuilder = new StringBuilder();

        // Loop through each byte of the hashed data  
        // and format each one as a hexadecimal string. 
        for (int i = 0; i < data.Length; i++) {
            sBuilder.Append(data[i].ToString("x2"));
        }

        // Return the hexadecimal string. 
        return sBuilder.ToString();
    }
}
