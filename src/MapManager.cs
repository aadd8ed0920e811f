/*
 * Holds spawn transforms per team: blue for seats 0-4, red for 5-9.
 */
using UnityEngine;

// 定义场景内的出生坐标点管理器
public class MapManager : MonoBehaviour
{
    [Header("蓝方出生点 (0-4号位)")]
    public Transform[] blueSpawns;

    [Header("红方出生点 (5-9号位)")]
    public Transform[] redSpawns;
}
