/*
 * A third-person orbit camera, updated in LateUpdate after targets have moved. Mouse input adds to
 * yaw and to clamped pitch, except while the HUD menu is open. A decaying recoil offset is added
 * on top. The camera is then placed behind a shoulder offset and pulled in by a sphere cast when
 * geometry is in the way. Afterwards, distance, offset and FOV ease toward aim or hip values.
 * ApplyRecoil and SetAiming feed the next LateUpdate.
 */
using UnityEngine;

public class PureOrbitCamera : MonoBehaviour
{
    [Header("跟随目标")]
    public Transform target;
    private Transform lastTarget;

    [Header("普通状态参数")]
    public float baseDistance = 3.0f;
    public Vector3 shoulderOffset = new Vector3(-0.5f, 1.5f, 0f);
    public float baseFOV = 70f;

    [Header("瞄准状态参数（ADS）")]
    public float aimDistance = 1.5f;
    public Vector3 aimOffset = new Vector3(-0.3f, 0.3f, 0f);
    public float aimFOV = 35f;
    public float adsTransitionSpeed = 10f;

    // 鼠标面板设置为 0.1 ~ 1.0 的正常面板数值
    [Header("鼠标灵敏度 (玩家UI设置 0.1 ~ 1.0)")]
    public float userSensitivity = 0.5f; // 玩家能看到的面板数值
    
    [Header("引擎底层基准常数 (不对玩家暴露)")]
    private float baseSensitivityX = 2.0f;
    private float baseSensitivityY = 1.5f;

    [Header("俯仰角限制 (脖子骨折锁)")]
    public float minPitch = -50f;
    public float maxPitch = 80f;

    [Header("相机防穿模检测")]
    public float cameraRadius = 0.15f;
    [Tooltip("核心设置：必须且只能勾选 Map 层！千万别把 Player 勾上，否则镜头会探测到自己的后脑勺，立刻钻进身体里！")]
    public LayerMask collisionMask;

    private float targetYaw;
    private float targetPitch;

    private float currentDistance;
    private Vector3 currentOffset;
    private float currentFOV;

    /// <summary>
    /// Public, so other code can set it directly or through SetAiming.
    /// </summary>
    public bool isAiming = false;
    public bool isArmed = false;

    // 相机自身的 Camera 组件引用，用于读写视场角 FOV
    private Camera selfCamera;

    [Header("程序化后坐力缓冲池")]
    private Vector2 targetRecoil = Vector2.zero;
    private Vector2 currentRecoil = Vector2.zero;
    private float recoilSnappiness = 15f;    
    private float recoilReturnSpeed = 5f;    
    private float recoilRecoveryDelay = 0.12f;
    private float lastFireTime = 0f;

    public void LockCursor(bool locked)
    {
        Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
    }

    public void SetAiming(bool aiming)
    {
        isAiming = aiming;
    }

    public void SetArmed(bool armed)
    {
        isArmed = armed;
    }

    void Awake()
    {
        // 在 Awake 阶段缓存 Camera 组件，避免每帧调用 GetComponent<Camera>() 产生无谓的开销
        selfCamera = GetComponent<Camera>();
    }

    void Start()
    {
        currentDistance = baseDistance;
        currentOffset = shoulderOffset;
        currentFOV = baseFOV;
        // 读取玩家保存的面板灵敏度
        float savedSens = PlayerPrefs.GetFloat("SavedSensitivity", 0.5f);
        // The saved value replaces whatever was set in the inspector; it defaults to 0.5.
        userSensitivity = savedSens; 
    }

    void LateUpdate()
    {
        // With no target, the camera is left exactly where it was.
        if (target == null) return;

        // 相机跟随逻辑
        if (target != lastTarget)
        {
            // When the target changes, yaw snaps to the heading of the target's root and pitch
            // resets to 10°, so the camera starts behind the new target.
            lastTarget = target;
            targetYaw = target.root.eulerAngles.y;
            targetPitch = 10f;
        }

        if (!CustomNetworkHUD.IsMenuOpen)
        {
            // 用常数 * 玩家面板滑块，两者相乘，保证面板值在 0.1~1 之间人性化，底层算法完全不受影响
            float finalSensX = baseSensitivityX * userSensitivity;
            float finalSensY = baseSensitivityY * userSensitivity;

            targetYaw += Input.GetAxis("Mouse X") * finalSensX;
            targetPitch -= Input.GetAxis("Mouse Y") * finalSensY;
            // Only the accumulated mouse pitch is clamped here; recoil is added to it afterwards.
            targetPitch = Mathf.Clamp(targetPitch, minPitch, maxPitch);
        }

        // Recoil starts to recover only 0.12 s after the last shot, so continuous fire lets the
        // kick build up.
        if (Time.time - lastFireTime > recoilRecoveryDelay)
        {
            targetRecoil = Vector2.Lerp(targetRecoil, Vector2.zero, recoilReturnSpeed * Time.deltaTime);
        }
        // Each frame, currentRecoil covers a fraction of the gap equal to snappiness × deltaTime.
        // At 60 fps with a snappiness of 15, that is about 0.25 of the gap. Lerp clamps the
        // fraction at 1 when frames are slow.
        currentRecoil = Vector2.Lerp(currentRecoil, targetRecoil, recoilSnappiness * Time.deltaTime);

        // The pitch is clamped again after recoil, so a kick cannot push the view past the limits;
        // yaw is left unclamped.
        float actualPitch = Mathf.Clamp(targetPitch + currentRecoil.x, minPitch, maxPitch);
        float actualYaw = targetYaw + currentRecoil.y;

        Quaternion camRotation = Quaternion.Euler(actualPitch, actualYaw, 0f);
        // The offset rotates with the camera, then the camera backs off along its forward axis.
        // For example, with no rotation, the base offset and a distance of 3, the camera sits at
        // target + (-0.5, 1.5, -3).
        Vector3 idealCamPosition = target.position + camRotation * currentOffset - camRotation * Vector3.forward * currentDistance;

        // The cast starts straight above the target at the offset height, not at the shoulder, and
        // sweeps toward the ideal position.
        Vector3 rayStart = target.position + Vector3.up * currentOffset.y;
        Vector3 rayDir = (idealCamPosition - rayStart).normalized;
        float maxRayDist = Vector3.Distance(rayStart, idealCamPosition);

        if (Physics.SphereCast(rayStart, cameraRadius, rayDir, out RaycastHit hit, maxRayDist, collisionMask))
        {
            // On a hit, the camera is placed where the sphere touched, which keeps it cameraRadius
            // away from the surface. The rotation below is unchanged either way.
            transform.position = rayStart + rayDir * hit.distance;
        }
        else
        {
            transform.position = idealCamPosition;
        }

        transform.rotation = camRotation;

        // ADS 过渡逻辑
        float lerpDuration = Time.deltaTime * adsTransitionSpeed;
        currentDistance = Mathf.Lerp(currentDistance, isAiming ? aimDistance : baseDistance, lerpDuration);
        currentOffset = Vector3.Lerp(currentOffset, isAiming ? aimOffset : shoulderOffset, lerpDuration);
        currentFOV = Mathf.Lerp(currentFOV, isAiming ? aimFOV : baseFOV, lerpDuration);

        if (selfCamera != null)
        {
            selfCamera.fieldOfView = currentFOV;
        }
    }

    public void ApplyRecoil(float recX, float recY, float snap, float returnSpd)
    {
        // recX is negated because a negative Euler pitch looks up; the horizontal kick is a random
        // value within ±recY. Kicks from successive shots add up.
        targetRecoil += new Vector2(-recX, Random.Range(-recY, recY));
        // Each shot overwrites the snap and return speeds, so the most recent caller's values
        // govern recovery.
        recoilSnappiness = snap;
        recoilReturnSpeed = returnSpd;
        lastFireTime = Time.time;
    }
}
