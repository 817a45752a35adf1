// Stand-in for the host runtime's Medulla and MDCSToolBox libraries: the four-module chassis, the
// manual-controller base, the steering PID and the multi-wheel cart base class with the fields the
// cart's code reads and writes. Plain working defaults; no hardware behind them.
using CartActivator;
using MDCSToolBox;
using MDCSToolBox.Medulla.Chassis.MultiWheel;
using System;

namespace Medulla.Types
{
    /// <summary>Four steering modules, each with two wheels, and the speed ramp rates.</summary>
    public class MultiWheelChassis
    {
        public MultiWheelCartDefinition Cart;
        // 模块位置（x向前，y向左，单位m），顺序：左前、右前、左后、右后
        public (double X, double Y)[] ModulePositions = { (0.5, 0.3), (0.5, -0.3), (-0.5, 0.3), (-0.5, -0.3) };
        public float AccPerSecond = 0.5f;     // 限速上升，m/s²
        public float DeAccPerSecond = 1f;     // 限速下降，m/s²

        public MultiWheelChassis(MultiWheelCartDefinition cart)
        {
            Cart = cart;
        }
    }
}

namespace Medulla.RoutineX.Process
{
    /// <summary>Base of a cart's manual controller: the host hands it each operator input.</summary>
    public abstract class ManualController<T> where T : CartDefinition
    {
        public T cart;

        public abstract void ManualInput(int mode, float x, float y, float frontDirection, float speed);
    }
}

namespace MDCSToolBox
{
    /// <summary>PID on the error between a target and the actual value it is bound to.</summary>
    public class PID
    {
        private readonly Func<float> _actual;
        private float _kp, _ki, _kd, _maxI, _deadZone, _thresh, _speedAcc;
        private float _integral, _lastError, _lastOutput;

        public PID(Func<float> actual)
        {
            _actual = actual;
        }

        public void ChangeParameters(float kp, float ki, float kd, float maxI, float deadZone, float thresh, float speedAcc)
        {
            _kp = kp; _ki = ki; _kd = kd; _maxI = maxI; _deadZone = deadZone; _thresh = thresh; _speedAcc = speedAcc;
        }

        // Every caller passes both flags false; the stand-in gives them no meaning.
        public float GetResponse(float target, bool flagA, bool flagB, string name)
        {
            float error = target - _actual();
            float output = 0f;
            if (Math.Abs(error) > _deadZone)
            {
                _integral = Math.Clamp(_integral + error, -Math.Abs(_maxI), Math.Abs(_maxI));
                output = _kp * error + _ki * _integral + _kd * (error - _lastError);
            }
            _lastError = error;
            output = Math.Clamp(output, -Math.Abs(_thresh), Math.Abs(_thresh));
            if (_speedAcc > 0f)
            {
                output = Math.Clamp(output, _lastOutput - _speedAcc, _lastOutput + _speedAcc);
            }
            return _lastOutput = output;
        }
    }
}

namespace MDCSToolBox.Medulla.Chassis.MultiWheel
{
    using global::Medulla.Types;

    public class MultiWheelCartDefinition : CartDefinition
    {
        public enum TransmitterState { Normal, Crab, Spin }

        // ------------------- 实体遥控器 -------------------
        public bool TransmitterConnected;
        public bool Transmitter_SA;
        public TransmitterState Transmitter_SB;
        public int Transmitter_SC;
        public TransmitterState Transmitter_SD;
        public bool TransmitterControlEnable;
        public float TransmitterLeftJoystickValX;
        public float TransmitterRightJoystickValX;
        public float TransmitterRightJoystickValY;

        // ------------------- 车体状态 -------------------
        public string CarStatu = "";
        public bool ClumsyControl;
        public int AlarmLevel;
        public float Soc = 100f;
        public float LowBatteryAlarmThreshold = 20f;

        // ------------------- 底盘与手动控制 -------------------
        public MultiWheelChassis Chassis;
        public float ManualMode;
        public float ManualThetaPow = 1f;
        public float MaxManualTheta = 30f;
        public float ThresSpeed = 1f;        // 外部目标限速，m/s
        public float SendThresSpeed;         // 斜坡后的下发限速，m/s

        // ------------------- 差速转舵PID -------------------
        public float DiffSteerKp, DiffSteerKi, DiffSteerKd, DiffSteerMaxI, DiffSteerDeadZone;
        public float DiffSteerThresh = 0.1f, DiffSteerSpeedAcc;
        public PID LeftFrontPid, LeftRearPid, RightFrontPid, RightRearPid;

        // ------------------- 舵角（deg）与轮速（m/s） -------------------
        public float ThLeftFront, ThLeftRear, ThRightFront, ThRightRear;
        public float ActualThLeftFront, ActualThLeftRear, ActualThRightFront, ActualThRightRear;
        public float SpeedLeftFrontLeft, SpeedLeftFrontRight, SpeedLeftRearLeft, SpeedLeftRearRight;
        public float SpeedRightFrontLeft, SpeedRightFrontRight, SpeedRightRearLeft, SpeedRightRearRight;

        public MultiWheelCartDefinition()
        {
            Chassis = new MultiWheelChassis(this);
            LeftFrontPid = new PID(() => ActualThLeftFront);
            LeftRearPid = new PID(() => ActualThLeftRear);
            RightFrontPid = new PID(() => ActualThRightFront);
            RightRearPid = new PID(() => ActualThRightRear);
        }
    }
}
