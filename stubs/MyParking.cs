// Replacement for MyParking (outside code that can't be had): the angle helper, the twist and the
// chassis adapter that turns a twist in its motion frame into each steering module's angle (Th*,
// deg) and wheel speeds (Speed<Module><Wheel>, m/s) from the chassis's module positions. Only the
// members that the cart calls.
using Medulla.Types;
using MyParking.Shared;
using System;
using System.Linq;

namespace MyParking.Shared
{
    public static class AngleMath
    {
        public static double DegreesToRadians(double degrees)
        {
            return double.DegreesToRadians(degrees);
        }
    }

    /// <summary>A twist in the adapter's motion frame (the body frame: x forward, y left, unless
    /// rotated): vx and vy in m/s, omega in rad/s.</summary>
    public readonly struct Twist2D
    {
        public readonly double Vx;
        public readonly double Vy;
        public readonly double Omega;

        public Twist2D(double vx, double vy, double omega)
        {
            Vx = vx;
            Vy = vy;
            Omega = omega;
        }
    }
}

namespace MyParking
{
    public class MultiWheelChassisAdapter
    {
        private readonly MultiWheelChassis _chassis;
        private double _motionFrameRad;     // 当前运动坐标系角度：0 正常，π/2 蟹行
        private bool _spinLocked;           // 已采纳的自转锁舵

        public int VehicleId;
        public double SteeringAlignmentSigmaDegrees = 8d;
        public bool AreSpinWheelsAligned;
        public string LastFailureReason;
        public double HalfWheelBaseMeters;
        public double HalfTrackWidthMeters;
        public double ControlPointRadiusMeters;     // 控制点到前排模块
        public double MaximumWheelRadiusMeters;     // 控制点到最远模块

        public MultiWheelChassisAdapter(MultiWheelChassis chassis, int vehicleId)
        {
            _chassis = chassis;
            VehicleId = vehicleId;
            var modules = chassis.ModulePositions;
            HalfWheelBaseMeters = modules.Max(m => Math.Abs(m.X));
            HalfTrackWidthMeters = modules.Max(m => Math.Abs(m.Y));
            ControlPointRadiusMeters = modules.Max(m => m.X);
            MaximumWheelRadiusMeters = modules.Max(m => Math.Sqrt(m.X * m.X + m.Y * m.Y));
        }

        // The interval is the caller's control period; this replacement needs none of it.
        public bool SendBodyTwist(Twist2D twist, TimeSpan? interval)
        {
            var modules = _chassis.ModulePositions;
            var targets = TargetAngles();
            var spinPose = SpinPose();
            var angles = new double[4];
            var speeds = new double[4];
            // The twist is read in the active motion frame and turned into the body frame.
            double bodyVx = twist.Vx * Math.Cos(_motionFrameRad) - twist.Vy * Math.Sin(_motionFrameRad);
            double bodyVy = twist.Vx * Math.Sin(_motionFrameRad) + twist.Vy * Math.Cos(_motionFrameRad);
            for (int i = 0; i < 4; i++)
            {
                double vx = bodyVx - twist.Omega * modules[i].Y;
                double vy = bodyVy + twist.Omega * modules[i].X;
                if (_spinLocked)
                {
                    // 锁舵：角度保持自转位姿，速度取沿锁定角度的分量
                    double locked = double.DegreesToRadians(spinPose[i]);
                    angles[i] = spinPose[i];
                    speeds[i] = vx * Math.Cos(locked) + vy * Math.Sin(locked);
                    continue;
                }
                speeds[i] = Math.Sqrt(vx * vx + vy * vy);
                // A module that is not to move keeps its angle.
                angles[i] = targets[i];
                if (speeds[i] >= 1e-9)
                {
                    angles[i] = double.RadiansToDegrees(NearFrame(Math.Atan2(vy, vx), _motionFrameRad, out bool flipped));
                    speeds[i] = flipped ? -speeds[i] : speeds[i];
                }
            }

            // The speeds shrink while the steering lags: e is the largest angle error, in degrees.
            var actuals = ActualAngles();
            double e = Enumerable.Range(0, 4).Max(i => Math.Abs(angles[i] - actuals[i]));
            double scale = Math.Exp(-0.5 * Math.Pow(e / SteeringAlignmentSigmaDegrees, 2));
            for (int i = 0; i < 4; i++)
            {
                speeds[i] *= scale;
            }
            if (angles.Concat(speeds).Any(v => !double.IsFinite(v)))
            {
                LastFailureReason = $"non-finite module angle or speed for twist ({twist.Vx}, {twist.Vy}, {twist.Omega})";
                return false;
            }
            Write(angles, speeds);
            return true;
        }

        public void StopImmediately()
        {
            _spinLocked = false;
            StopXYThDrivePreserveSteeringState();
        }

        public void StopXYThDrivePreserveSteeringState()
        {
            Write(TargetAngles(), new double[4]);
        }

        public void ResetToBodyFrame()
        {
            ActivateMotionFrame(0d);
        }

        public void ActivateMotionFrame(double frameRad)
        {
            _motionFrameRad = frameRad;
            _spinLocked = false;
        }

        public bool PrepareParallelDirection(double headingRad)
        {
            Write(Enumerable.Repeat(double.RadiansToDegrees(headingRad), 4).ToArray(), new double[4]);
            return true;
        }

        public bool AreParallelWheelsAligned(double headingRad, double toleranceRad)
        {
            return Aligned(Enumerable.Repeat(double.RadiansToDegrees(headingRad), 4).ToArray(),
                double.RadiansToDegrees(toleranceRad));
        }

        public bool PrepareSpin(TimeSpan? interval, double toleranceDegrees)
        {
            var pose = SpinPose();
            Write(pose, new double[4]);
            AreSpinWheelsAligned = Aligned(pose, toleranceDegrees);
            return true;
        }

        public bool AdoptPreparedSpinForXYTh(double toleranceRad)
        {
            if (!Aligned(SpinPose(), double.RadiansToDegrees(toleranceRad)))
            {
                return false;
            }
            _spinLocked = true;
            return true;
        }

        /// <summary>Each module perpendicular to the line from the control point, in degrees.</summary>
        private double[] SpinPose()
        {
            return _chassis.ModulePositions
                .Select(m => double.RadiansToDegrees(NearFrame(Math.Atan2(m.X, -m.Y), 0d, out _))).ToArray();
        }

        /// <summary>The angle, or its opposite (flipped: drive backwards), within ±90° of the frame.</summary>
        private static double NearFrame(double angleRad, double frameRad, out bool flipped)
        {
            double offset = Math.IEEERemainder(angleRad - frameRad, 2 * Math.PI);
            flipped = Math.Abs(offset) > Math.PI / 2;
            return frameRad + (flipped ? offset - Math.Sign(offset) * Math.PI : offset);
        }

        private bool Aligned(double[] targetDegrees, double toleranceDegrees)
        {
            var actuals = ActualAngles();
            return Enumerable.Range(0, 4).All(i => Math.Abs(targetDegrees[i] - actuals[i]) <= toleranceDegrees);
        }

        // 模块顺序：左前、右前、左后、右后（与 ModulePositions 一致）
        private double[] TargetAngles()
        {
            var c = _chassis.Cart;
            return new double[] { c.ThLeftFront, c.ThRightFront, c.ThLeftRear, c.ThRightRear };
        }

        private double[] ActualAngles()
        {
            var c = _chassis.Cart;
            return new double[] { c.ActualThLeftFront, c.ActualThRightFront, c.ActualThLeftRear, c.ActualThRightRear };
        }

        private void Write(double[] anglesDegrees, double[] speeds)
        {
            var c = _chassis.Cart;
            c.ThLeftFront = (float)anglesDegrees[0];
            c.ThRightFront = (float)anglesDegrees[1];
            c.ThLeftRear = (float)anglesDegrees[2];
            c.ThRightRear = (float)anglesDegrees[3];
            c.SpeedLeftFrontLeft = c.SpeedLeftFrontRight = (float)speeds[0];
            c.SpeedRightFrontLeft = c.SpeedRightFrontRight = (float)speeds[1];
            c.SpeedLeftRearLeft = c.SpeedLeftRearRight = (float)speeds[2];
            c.SpeedRightRearLeft = c.SpeedRightRearRight = (float)speeds[3];
        }
    }
}
