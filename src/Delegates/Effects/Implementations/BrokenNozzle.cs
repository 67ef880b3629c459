using System;
using ConnectorLib.JSON;
using PWS;
using UnityEngine;

namespace PriroTia.Delegates.Effects.Implementations;

/// <summary>
/// The washer powers off: zero the cleaning powers and pressure modifier on
/// <see cref="WasherClassNozzleSettings"/>, and zero the wash equipment's m_rayMask while it holds,
/// so the washer's ray hits nothing. Spray flows, no cleaning lands. The mask is re-applied every
/// tick and restored when the effect ends.
/// </summary>
[Effect("broken_nozzle", 25, "broken_nozzle", "weak_washer")]
public class BrokenNozzle : NozzleSettingsEffect
{
    public BrokenNozzle(PriroTiaMod mod, NetworkClient client) : base(mod, client) { }

    private float m_surface, m_encrusted, m_embedded, m_tough, m_stubborn, m_ingrained, m_oily, m_modifier;

    private WashEquipment m_maskTarget;      // the wash the original mask was captured from
    private LayerMask m_maskOriginal;
    private nint m_maskTargetPointer = IntPtr.Zero; // cached identity check

    private void ApplyMask()
    {
        var wash = Game.Wash;
        if (wash == null) return;
        var pointer = Game.PointerOf(wash);
        if (pointer == IntPtr.Zero) return;
        if (pointer != m_maskTargetPointer) { RestoreMask(); m_maskTarget = wash; m_maskTargetPointer = pointer; m_maskOriginal = wash.m_rayMask; }
        wash.m_rayMask = new LayerMask();
    }
    private void RestoreMask()
    {
        try { if (m_maskTarget != null && m_maskTargetPointer != IntPtr.Zero && Game.Alive(m_maskTarget)) m_maskTarget.m_rayMask = m_maskOriginal; }
        catch (Exception e) { PriroTiaMod.Instance.Logger.LogError($"PriroTia Error restoring wash ray mask: {e}"); }
        finally { m_maskTarget = null; m_maskTargetPointer = IntPtr.Zero; }
    }

    public override EffectResponse Start(EffectRequest request)
    {
        var response = base.Start(request);
        if (response.status == EffectStatus.Success) ApplyMask();
        return response;
    }
    // base.Tick re-applies the zeros through Apply() (which ignores the mask)
    // and may have swapped the settings target, so the mask write follows it every tick.
    public override EffectResponse Tick(EffectRequest request)
    {
        var response = base.Tick(request);
        ApplyMask();
        return response;
    }
    public override EffectResponse Stop(EffectRequest request) { RestoreMask(); return base.Stop(request); }

    protected override void Capture(WasherClassNozzleSettings s)
    { m_surface = s.m_surfaceCleaningPower; m_encrusted = s.m_encrustedCleaningPower; m_embedded = s.m_embeddedCleaningPower; m_tough = s.m_toughCleaningPower; m_stubborn = s.m_stubbornCleaningPower; m_ingrained = s.m_ingrainedCleaningPower; m_oily = s.m_oilyCleaningPower; m_modifier = s.m_powerModifier; }

    protected override void Apply(WasherClassNozzleSettings s)
    {
        s.m_surfaceCleaningPower = 0; s.m_encrustedCleaningPower = 0; s.m_embeddedCleaningPower = 0; s.m_toughCleaningPower = 0;
        s.m_stubbornCleaningPower = 0; s.m_ingrainedCleaningPower = 0; s.m_oilyCleaningPower = 0; s.m_powerModifier = 0;
    }

    protected override void Restore(WasherClassNozzleSettings s)
    {
        s.m_surfaceCleaningPower = m_surface; s.m_encrustedCleaningPower = m_encrusted; s.m_embeddedCleaningPower = m_embedded; s.m_toughCleaningPower = m_tough;
        s.m_stubbornCleaningPower = m_stubborn; s.m_ingrainedCleaningPower = m_ingrained; s.m_oilyCleaningPower = m_oily; s.m_powerModifier = m_modifier;
    }
}
