// VisionDomain imports this namespace; no type of it is used.
namespace Keyence.VSSdk.Comm.Handler
{
}
