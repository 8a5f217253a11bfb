/*
 * Creates RSA providers: an in-memory key pair when bCreateFullRSA is false, or one bound to a
 * named key container in the machine key store when true, so later calls reuse the same persisted
 * key. A key size of -1 selects the provider's default size.
 */
using System;
using System.Security.Cryptography;

namespace ClassicService
{
	public class MantisRSACryptoFactory
	{
		public MantisRSACryptoFactory()
		{
		}

		public static RSACryptoServiceProvider CreateRSACryptoServiceProvider( bool bCreateFullRSA, int nKeySize )
		{
			RSACryptoServiceProvider rsa = null;

			if ( !bCreateFullRSA )
			{
				if ( nKeySize != -1 )
					rsa = new RSACryptoServiceProvider( nKeySize ); 
				else
					rsa = new RSACryptoServiceProvider();
			}
			else
			{
				CspParameters csp = new CspParameters( 0x1 );
				csp.KeyContainerName = "VaultContainerName";
				csp.Flags = CspProviderFlags.UseMachineKeyStore; 

				if ( nKeySize != -1 )
					rsa = new RSACryptoServiceProvider( nKeySize, csp ); 
				else
					rsa = new RSACryptoServiceProvider( csp );
			}

			return(rsa);
		}

	} // public class MantisRSACryptoFactory
} // namespace ClassicService
