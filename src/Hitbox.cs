/*
 * Scales an incoming hit by this body part's multiplier and passes the rounded damage and shooter
 * slot to the linked PlayerHealth.
 */
using UnityEngine;

/// <summary>
/// 命中盒 (原汁原味标准版，将完全自动化赋予所有部件拥抱 PlayerHitbox 的能力)
/// </summary>
public class Hitbox : MonoBehaviour
{
    [Header("核心中枢挂载点")]
    [Tooltip("必须把角色根节点那个挂着 PlayerHealth 核心面板拖进来！否则打了没神经中枢扣血！")]
    public PlayerHealth mainHealth;

    [Header("伤害倍率配置")]
    [Tooltip("核心配置：头部 Hitbox 填 3.0，胸腔脊背填 1.0，四肢手臂大腿填 0.5")]
    public float damageMultiplier = 1.0f;

    public void TakeHit(int baseDamage, int killerSlotIndex = -1)
    {
        if (mainHealth == null) return;

        // 原汁原味完美结算
        int finalDamage = Mathf.RoundToInt(baseDamage * damageMultiplier);
        // Mathf.RoundToInt rounds halves to even, so 25 base damage at 0.5 gives 12.5, which
        // becomes 12.
        mainHealth.TakeDamage(finalDamage, killerSlotIndex);
    }
}
