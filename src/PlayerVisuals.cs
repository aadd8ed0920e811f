/*
 * Tints each character's materials by its relation to the local player: gold glow while
 * invincible, no rim on one's own body, a blue rim for teammates and a red rim for enemies. The
 * client copies the renderer's materials once and recomputes the look whenever the invincibility
 * or slot value changes. It retries every half second until the local player's slot is known.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;

public class PlayerVisuals : NetworkBehaviour
{
    public SkinnedMeshRenderer characterRenderer;
    private Material[] _instancedMats;
    private PlayerHealth _health;
    private PlayerTeamSetup _teamSetup;

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Renderer.materials returns per-renderer copies, so changes made here affect only this
        // character.
        if (characterRenderer != null) _instancedMats = characterRenderer.materials;
        _health = GetComponent<PlayerHealth>();
        _teamSetup = GetComponent<PlayerTeamSetup>();

        if (_health != null) _health.isInvincible.OnChange += OnStateChanged<bool>;
        if (_teamSetup != null) _teamSetup.assignedSlotIndex.OnChange += OnStateChanged<int>;

        // The first update usually runs before the local player's slot is known. Until it is known,
        // each update retries half a second later.
        Invoke(nameof(UpdateVisuals), 0.5f);
    }

    private void OnStateChanged<T>(T oldVal, T newVal, bool asServer) { if (!asServer) UpdateVisuals(); }

    private void UpdateVisuals()
    {
        if (_instancedMats == null || _teamSetup == null) return;
        // The local player is taken to be the first object of this client's connection.
        var firstObj = ClientManager.Connection.FirstObject;
        var myTeamSetup = firstObj != null ? firstObj.GetComponent<PlayerTeamSetup>() : null;
        if (myTeamSetup == null || myTeamSetup.assignedSlotIndex.Value == -1) { Invoke(nameof(UpdateVisuals), 0.5f); return; }

        bool iAmBlue = myTeamSetup.assignedSlotIndex.Value < 5;
        // An unassigned target slot of -1 is below 5, so it counts as blue.
        bool targetIsBlue = _teamSetup.assignedSlotIndex.Value < 5;

        // Invincibility is checked first, so it overrides the team colours on any player,
        // including one's own.
        if (_health != null && _health.isInvincible.Value) {
            ApplyShaderSettings(new Color(1, 0.8f, 0), 2.0f, 1.0f);
        } else if (base.IsOwner) {
            ApplyShaderSettings(Color.clear, 3.0f, 0.0f);
        } else if (iAmBlue == targetIsBlue) {
            ApplyShaderSettings(new Color(0.2f, 0.6f, 1.0f), 6.0f, 0.5f);
        } else {
            ApplyShaderSettings(Color.red, 4.0f, 1.0f);
        }
    }

    private void ApplyShaderSettings(Color rimColor, float rimPower, float invincibleGlow)
    {
        foreach (Material mat in _instancedMats) {
            // Materials without the glow property are left untouched.
            if (mat.HasProperty("_InvincibleGlow")) {
                mat.SetColor("_RimColor", rimColor);
                mat.SetFloat("_RimPower", rimPower);
                mat.SetFloat("_InvincibleGlow", invincibleGlow);
            }
        }
    }

    private void OnDestroy() {
        // The per-renderer copies from Renderer.materials are not freed with the object.
        if (_instancedMats != null) foreach (Material mat in _instancedMats) Destroy(mat);
        if (_health != null) _health.isInvincible.OnChange -= OnStateChanged<bool>;
        if (_teamSetup != null) _teamSetup.assignedSlotIndex.OnChange -= OnStateChanged<int>;
    }
}
