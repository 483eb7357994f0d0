/*
 * Lists the SOCKS proxy kinds a connection can use, or none.
 */
namespace MsnClient.Utils
{
	public enum SocksProxyType
	{
		socks4 ,
		socks5 , 
		none 
	}
}
