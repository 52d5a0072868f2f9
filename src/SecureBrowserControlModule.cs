using System.Runtime.CompilerServices;

namespace SecurePdfViewer
{
}
