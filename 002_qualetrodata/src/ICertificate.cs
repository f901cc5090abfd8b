/*
 * Exposes one settable X509Certificate2, the interface's only member.
 */
using System.Security.Cryptography.X509Certificates;

namespace qualetro.data
{
	public interface ICertificate
	{
		X509Certificate2 Cert { get; set; }
	}
}
