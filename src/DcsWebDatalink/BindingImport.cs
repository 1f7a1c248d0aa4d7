using Vortice.DirectInput;
using App.HookInstaller;

namespace DcsWebDatalink;

/// <summary>Resolved TDC slew bindings: the device and its X/Y axes.</summary>
public readonly record struct TdcBindingImport(Guid DeviceGuid, int AxisX, int AxisY);

/// <summary>Resolved AUTO ACQ bindings: the device and its forward/aft/press buttons.</summary>
public readonly record struct AutoAcqBindingImport(Guid DeviceGuid, int FwdButton, int AftButton, int PressButton,
    BindingModifiers FwdModifiers, BindingModifiers AftModifiers, BindingModifiers PressModifiers);
