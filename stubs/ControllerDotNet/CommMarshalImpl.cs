// Stand-in for the vendor's ControllerDotNet.CommMarshalImpl (the "lite_comm" controller library,
// not served). Only the static members Keyence.VSSdk calls; CreateLiteComm returns a transport that
// speaks newline-delimited JSON over TCP to the VS Creator stand-in (stubs/VsCreator).
namespace ControllerDotNet;

public static class CommMarshalImpl
{
    static int _maxConnectionNum = 1;

    public static void SetMaxConnectionNum(int num) => _maxConnectionNum = Math.Max(1, num);

    public static void Initialize(bool useVisionEngine, bool useIo) { }

    public static void TestInitialize() { }

    public static object CreateLiteComm() => new LiteComm(_maxConnectionNum);
}
