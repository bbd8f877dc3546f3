using System;
using Brarovo.Front.Api.Devices;

namespace Brarovo.Front.Api.TorvoNia
{
    /// <summary>
    /// API процессор ККМ TorvoNia
    /// </summary>
    public sealed partial class TorvoNiaProcessor : IChequeTaskProcessor, ICashRegister, IDevice, IDisposable
    {
    }
}
