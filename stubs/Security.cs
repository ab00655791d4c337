// Plain stand-ins for the SDK's transport security and outbound connection types.
namespace Proxy.Mono.Transport.Security
{
    public interface ICryptoV6
    {
    }

    public class OutboundManager
    {
    }
}
