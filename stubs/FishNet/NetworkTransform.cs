// Stand-in for FishNet (networking): NetworkTransform. The owner's client sends its transform to the
// server whenever it changed (Teleport sends at once); the server applies it and relays it to the
// other clients, which set transform.position/rotation directly.
using UnityEngine;
using FishNet.Object;
using FishNet.Transporting;

namespace FishNet.Component.Transforming
{
    public class NetworkTransform : NetworkBehaviour
    {
        Vector3 _sentPosition;
        Quaternion _sentRotation;

        public override void OnStartClient()
        {
            _sentPosition = transform.position;
            _sentRotation = transform.rotation;
        }

        private void LateUpdate()
        {
            if (!IsOwner || !IsClientInitialized) return;
            Vector3 p = transform.position;
            Quaternion q = transform.rotation;
            if (p.x != _sentPosition.x || p.y != _sentPosition.y || p.z != _sentPosition.z ||
                q.x != _sentRotation.x || q.y != _sentRotation.y || q.z != _sentRotation.z || q.w != _sentRotation.w)
                Send();
        }

        /// <summary>Sends the current transform now, changed or not.</summary>
        public void Teleport()
        {
            if (IsOwner && IsClientInitialized) Send();
        }

        void Send()
        {
            var nob = NetworkObject;
            _sentPosition = transform.position;
            _sentRotation = transform.rotation;
            byte[] data = Wire.Pack(Msg.Transform, nob.ObjectId, _sentPosition, _sentRotation);
            var client = InstanceFinder.ClientManager;
            if (client.IsHost) { if (nob.Sent) InstanceFinder.ServerManager.SendToClients(data, nob.OwnerId); }
            else client.Send(data);
        }
    }
}
