using System.Runtime.InteropServices;

namespace MainThread
{
  /// <summary>
  /// What the dispatcher posts to the form; fcNone is what an empty queue gives.
  /// </summary>
  enum FormCommand
  {
    fcNone,
    fcFillStatusText,
    fcFillPassport,
    fcFillConfig,
    fcFillSpecInfo,
    fcFillMPage,
    fcFillCurTemperature,
    fcReadFailed,
    fcConnectFailed,
    fcMeasureFailed,
    fcPortUnavailable,
    fcWriteSucceeded,
    tscCheckTypes,
    tscCheckTypeComboBoxWithSensor,
    tscQueryPorts
  }

  /// <summary>
  /// Addressed by Module1's PortNotifier_* accessors: event at 4, start tick at 12, elapsed time at
  /// 16, busy flag at 24.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 32)]
  unsafe struct PortNotifier
  {
    fixed byte raw[32];
  }
}
