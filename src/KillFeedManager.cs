/*
 * Shows kill notifications using pooled feed entries under a container. Awake builds ten colored
 * slot labels once and creates the pool. ShowKill takes an entry from the pool, moves it to the
 * end of the container and hands it the two labels plus the pool, so the entry can be given back.
 */
using UnityEngine;
using UnityEngine.Pool;
using TMPro;

public class KillFeedManager : MonoBehaviour
{
    /// <summary>
    /// Awake sets this to the latest instance, and callers reach ShowKill through it.
    /// </summary>
    public static KillFeedManager Instance; 

    [Header("UI 引用")]
    public KillFeedItem itemPrefab;      
    public Transform feedContainer;      
    
    private ObjectPool<KillFeedItem> _pool;

    private static readonly string[] _cachedNames = new string[10];

    private void Awake()
    {
        Instance = this;
        
        // 预计算颜色标签，避免运行时重复执行字符串拼接
        for (int i = 0; i < 10; i++)
        {
            bool isBlue = i < 5;
            string colorHex = isBlue ? "#2A52BE" : "#B22222";
            string colorName = isBlue ? "蓝队_" : "红队_";
            // Slots 0-4 become blue 1-5 and slots 5-9 become red 1-5. Slot 7 gives red with id 3,
            // printed as 03 by the two-digit format.
            int displayId = isBlue ? i + 1 : i - 4;
            _cachedNames[i] = $"<color={colorHex}>{colorName}{displayId:00}</color>";
        }

        // 初始化对象池 (默认5，最大10个KillFeedItem)
        // 这样在对局中不会触发频繁的 GC Alloc，提升移动端及高帧率下的性能
        _pool = new ObjectPool<KillFeedItem>(
            createFunc: () => Instantiate(itemPrefab, feedContainer),
            actionOnGet: (item) => {
                item.transform.SetAsLastSibling();
                item.gameObject.SetActive(true);
            },
            actionOnRelease: (item) => item.gameObject.SetActive(false),
            actionOnDestroy: (item) => Destroy(item.gameObject),
            collectionCheck: true,
            defaultCapacity: 5,
            maxSize: 10
        );
    }

    public void ShowKill(int killerSlot, int victimSlot)
    {
        KillFeedItem newItem = _pool.Get();
        // Slots outside 0-9, such as -1, get a fixed fallback label instead of indexing the cache,
        // so environment kills need no slot.
        string killerName = killerSlot >= 0 && killerSlot < 10 ? _cachedNames[killerSlot] : "<color=#808080>世界环境</color>";
        string victimName = victimSlot >= 0 && victimSlot < 10 ? _cachedNames[victimSlot] : "未知目标";
        
        newItem.Setup(killerName, victimName, _pool);
    }
}
