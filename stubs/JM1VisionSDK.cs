// Stand-in for the machine's JM1VisionSDK library, which cannot be had here: src/ only names these
// namespaces in usings and calls nothing in them.
namespace JM1VisionSDK.BaseClass
{
}

namespace JM1VisionSDK.ColorIdentify
{
}

namespace JM1VisionSDK.JM1VisionImpl
{
}
