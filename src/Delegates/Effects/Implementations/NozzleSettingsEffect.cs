using System;
using ConnectorLib.JSON;
using PWS;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations;

/// <summary>
/// Base for effects that pin values on <see cref="WasherClassNozzleSettings"/>, the live settings
/// object the washer reads its cleaning powers and pressure multiplier from. The subclass says what
/// it grabs up front and what it pins; this class captures those baselines the first time real
/// settings are there and restores them when the effect comes off.
///
/// If the settings object changes (fresh level), the old one is restored and the new one is
/// captured and applied; otherwise the values are re-applied every tick.
/// </summary>
public abstract class NozzleSettingsEffect : Effect
{
    private WasherClassNozzleSettings m_target;

    protected NozzleSettingsEffect(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    protected abstract void Capture(WasherClassNozzleSettings settings);
    protected abstract void Apply(WasherClassNozzleSettings settings);
    protected abstract void Restore(WasherClassNozzleSettings settings);

    protected static WasherClassNozzleSettings CurrentSettings()
    {
        try { return Game.Wash?.WasherSettings; }
        catch { return null; } // singleton mid-teardown
    }

    private nint m_targetPointer = IntPtr.Zero;

    private void CaptureAndApply(WasherClassNozzleSettings settings)
    {
        m_target = settings;
        m_targetPointer = Game.PointerOf(settings);
        Capture(settings);
        Apply(settings);
    }

    public override EffectResponse Start(EffectRequest request)
    {
        var settings = CurrentSettings();
        if (settings == null) return EffectResponse.Retry(request.ID, StandardErrors.DelayedEffect);
        CaptureAndApply(settings);
        return EffectResponse.Success(request.ID);
    }

    public override EffectResponse Tick(EffectRequest request)
    {
        var settings = CurrentSettings();
        if (settings == null) return null; // keep the captured stash; game isn't in a state where reads are valid
        var pointer = Game.PointerOf(settings);
        if (pointer == IntPtr.Zero) return null;
        if (pointer != m_targetPointer)
        {
            RestoreTarget(); // restores onto the old target; failures are logged
            CaptureAndApply(settings);
        }
        else Apply(settings);
        return null;
    }

    private void RestoreTarget()
    {
        try
        {
            if (m_target != null && m_targetPointer != IntPtr.Zero) Restore(m_target);
        }
        catch (Exception e) { PriroTiaMod.Instance.Logger.LogError($"PriroTia Error restoring {GetType().Name}: {e}"); }
        finally { m_target = null; m_targetPointer = IntPtr.Zero; }
    }

    public override EffectResponse Stop(EffectRequest request)
    {
        RestoreTarget();
        return EffectResponse.Finished(request.ID);
    }
}
