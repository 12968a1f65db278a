// Stands in for the game's armoured vehicle (BTR): its controller, the view that shows the server's snapshot of its
// position, speed, route and side doors, the turret view, and its sound controller (which plays nothing).
using UnityEngine;

namespace EFT.Vehicle
{
    /// <summary>One state snapshot of the vehicle as the server sends it.</summary>
    public struct ShapshotBTRMessage
    {
        public Vector3 position;
        public Quaternion rotation;
        public float turretRotation;
        public float gunsBlockRotation;
        public byte State;
        public byte RouteState;
        public byte LeftSideState;
        public byte RightSideState;
        public float currentSpeed;
        public byte moveDirection;
        public float MoveSpeed;
    }

    /// <summary>A side door of the vehicle.</summary>
    public class BTRSide
    {
        public byte State;
    }

    /// <summary>The vehicle's turret with its turret and guns-block angles.</summary>
    public class BTRTurretView : MonoBehaviour
    {
        private float _turretRotation;
        private float _gunsBlockRotation;

        public float TurretRotation => _turretRotation;
        public float GunsBlockRotation => _gunsBlockRotation;

        public void SetRotations(float turret, float gunsBlock)
        {
            _turretRotation = turret;
            _gunsBlockRotation = gunsBlock;
            transform.localRotation = Quaternion.Euler(0f, turret, 0f);
        }
    }

    /// <summary>Shows the vehicle as the latest snapshot describes it.</summary>
    public class BTRView : MonoBehaviour
    {
        public byte BtrState;
        public byte RouteState;
        public byte VehicleMoveDirection;
        public float CurrentSpeed;
        public float MoveSpeed;
        public BTRTurretView turret;
        private readonly BTRSide[] _sides = { new BTRSide(), new BTRSide() };

        public BTRSide GetBtrSide(byte side) => _sides[side == 0 ? 0 : 1];

        public void SyncViewFromServer(ref ShapshotBTRMessage message)
        {
            transform.SetPositionAndRotation(message.position, message.rotation);
            BtrState = message.State;
            RouteState = message.RouteState;
            VehicleMoveDirection = message.moveDirection;
            CurrentSpeed = message.currentSpeed;
            MoveSpeed = message.MoveSpeed;
            _sides[0].State = message.LeftSideState;
            _sides[1].State = message.RightSideState;
            if (turret != null)
                turret.SetRotations(message.turretRotation, message.gunsBlockRotation);
        }
    }

    /// <summary>The vehicle of a raid and its AI gunner.</summary>
    public class BtrController
    {
        public static BtrController Instance { get; set; }

        public BTRView BtrView;
        public Player BotShooterBtr;
    }
}

namespace Audio.Vehicles.BTR
{
    /// <summary>Plays the vehicle's engine and track sounds (here: keeps its state only).</summary>
    public class BtrSoundController : MonoBehaviour
    {
    }
}
