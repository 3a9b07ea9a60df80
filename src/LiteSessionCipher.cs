/*
 * Turns an ECDH exchange into a pair of directional keys for one session, then seals and opens
 * packets with them. The constructor hashes the raw shared secret with SHA-256 and passes it to
 * Hkdf.DeriveKey with the session GUID as salt and a direction label, so one side's send key
 * matches the other side's receive key. Each packet's associated data binds the session, its
 * sequence number and its kind. One lock serializes encryption, decryption and disposal.
 */
using System;

namespace RenviRel.Lite
{
	public sealed class LiteSessionCipher : IDisposable
	{
		readonly byte[] sendKey, receiveKey;
		readonly Guid boundSessionId;
		readonly AesGcmNative sender, receiver;
		long sendSequence, receiveSequence;
		bool disposed;
		readonly object cipherGate=new object();
		public LiteSessionCipher(System.Security.Cryptography.ECDiffieHellmanCng own,string peerSpkiBase64,Guid sessionId,bool host)
		{
			if(own==null)throw new ArgumentNullException("own");
			if(sessionId==Guid.Empty)throw new System.Security.Cryptography.CryptographicException("Missing ECDH session ID.");
			boundSessionId=sessionId;
			// These settings are written onto the caller's own key object before deriving.
			own.KeyDerivationFunction=System.Security.Cryptography.ECDiffieHellmanKeyDerivationFunction.Hash;
			own.HashAlgorithm=System.Security.Cryptography.CngAlgorithm.Sha256;
			using(System.Security.Cryptography.CngKey peer=LiteIdentity.ImportEcdhPublicKey(peerSpkiBase64))
			{
				// The raw shared secret is cleared in the finally once both keys exist, even if
				// derivation throws.
				byte[] shared=own.DeriveKeyMaterial(peer);
				try
				{
					byte[] salt=sessionId.ToByteArray();
					// The host's send label is the viewer's receive label, which pairs the derived
					// keys across the connection.
					sendKey=Hkdf.DeriveKey(shared,32,salt,System.Text.Encoding.UTF8.GetBytes(host?"host-to-viewer":"viewer-to-host"));
					receiveKey=Hkdf.DeriveKey(shared,32,salt,System.Text.Encoding.UTF8.GetBytes(host?"viewer-to-host":"host-to-viewer"));
				}
				finally{Array.Clear(shared,0,shared.Length);}
			}
			try
			{
				sender=new AesGcmNative(sendKey);
				receiver=new AesGcmNative(receiveKey);
			}
			catch
			{
				// If the receiver fails to build, the already built sender is released and both
				// keys are zeroed before rethrowing.
				if(sender!=null)sender.Dispose();
				Array.Clear(sendKey,0,sendKey.Length);Array.Clear(receiveKey,0,receiveKey.Length);
				throw;
			}
		}
		public byte[] Encrypt(Guid sessionId,string kind,byte[] data,out long seq,out byte[] nonce,out byte[] tag)
		{
			lock(cipherGate)
			{
				if(disposed)throw new ObjectDisposedException("LiteSessionCipher");
				if(sessionId!=boundSessionId||data==null||String.IsNullOrEmpty(kind))throw new System.Security.Cryptography.CryptographicException("Invalid session or packet data.");
				// Sequence numbers start at 1 and rise by one per packet; the peer rejects any
				// number not above the last one it accepted.
				seq=++sendSequence;
				nonce=new byte[12];
				using(System.Security.Cryptography.RandomNumberGenerator rng=System.Security.Cryptography.RandomNumberGenerator.Create())rng.GetBytes(nonce);
				tag=new byte[16];
				byte[] cipher=new byte[data.Length];
				// The peer must rebuild identical associated data from the same session, sequence
				// and kind, or decryption fails.
				byte[] aad=System.Text.Encoding.UTF8.GetBytes("NDP1|"+sessionId.ToString("D")+"|"+seq+"|"+kind);
				sender.Encrypt(nonce,data,cipher,tag,aad);
				return cipher;
			}
		}
		public byte[] Decrypt(Guid sessionId,long seq,string kind,byte[] nonce,byte[] ciphertext,byte[] tag)
		{
			lock(cipherGate)
			{
				if(disposed)throw new ObjectDisposedException("LiteSessionCipher");
				// Gaps in the sequence are accepted, but a repeated or older number is refused, so
				// packets must be opened in increasing order.
				if(sessionId!=boundSessionId||seq<=receiveSequence||seq<=0||String.IsNullOrEmpty(kind)||nonce==null||nonce.Length!=12||tag==null||tag.Length!=16||ciphertext==null)
					throw new System.Security.Cryptography.CryptographicException("Invalid or replayed session packet.");
				byte[] plain=new byte[ciphertext.Length];
				byte[] aad=System.Text.Encoding.UTF8.GetBytes("NDP1|"+sessionId.ToString("D")+"|"+seq+"|"+kind);
				try{receiver.Decrypt(nonce,ciphertext,tag,plain,aad);}catch{Array.Clear(plain,0,plain.Length);throw;}
				// The replay floor moves only after decryption succeeds, so a rejected packet does
				// not block a later genuine one with the same number.
				receiveSequence=seq;
				return plain;
			}
		}
		public void Dispose()
		{
			lock(cipherGate)
			{
				// A second Dispose does nothing; later Encrypt or Decrypt calls throw
				// ObjectDisposedException.
				if(disposed)return;
				disposed=true;
				sender.Dispose();receiver.Dispose();
				Array.Clear(sendKey,0,sendKey.Length);Array.Clear(receiveKey,0,receiveKey.Length);
			}
		}
	}
}
