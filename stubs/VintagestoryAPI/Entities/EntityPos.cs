// Stand-in for the game's API (Vintagestory.API.Common.Entities): an entity's position, angles and motion.
using System;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public int Dimension;
        public float Yaw, Pitch, Roll;
        public float HeadYaw, HeadPitch;
        public Vec3d Motion = new Vec3d();

        public EntityPos() { }
        public EntityPos(double x, double y, double z, float heading = 0, float pitch = 0, float roll = 0)
        {
            X = x; Y = y; Z = z; Yaw = heading; Pitch = pitch; Roll = roll;
        }

        /// <summary>Y inside the dimension's coordinate space (as BlockPos.InternalY).</summary>
        public double InternalY => Y + Dimension * 32768.0;

        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public Vec3i XYZInt => new Vec3i((int)X, (int)Y, (int)Z);
        public Vec3f XYZFloat => new Vec3f((float)X, (float)Y, (float)Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);

        public EntityPos SetPos(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public EntityPos SetPos(BlockPos pos) { X = pos.X; Y = pos.Y; Z = pos.Z; Dimension = pos.dimension; return this; }
        public EntityPos SetPos(Vec3d pos) { X = pos.X; Y = pos.Y; Z = pos.Z; return this; }
        public EntityPos SetPos(EntityPos pos) { X = pos.X; Y = pos.Y; Z = pos.Z; Dimension = pos.Dimension; return this; }
        public EntityPos SetYaw(float yaw) { Yaw = yaw; return this; }
        public EntityPos SetAngles(float roll, float yaw, float pitch) { Roll = roll; Yaw = yaw; Pitch = pitch; return this; }
        public void SetFrom(EntityPos pos)
        {
            SetPos(pos); Yaw = pos.Yaw; Pitch = pos.Pitch; Roll = pos.Roll; HeadYaw = pos.HeadYaw; HeadPitch = pos.HeadPitch;
            Motion.Set(pos.Motion.X, pos.Motion.Y, pos.Motion.Z);
        }

        public EntityPos Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }

        public double DistanceTo(Vec3d pos) => Math.Sqrt(SquareDistanceTo(pos.X, pos.Y, pos.Z));
        public double DistanceTo(EntityPos pos) => Math.Sqrt(SquareDistanceTo(pos.X, pos.Y, pos.Z));
        public double SquareDistanceTo(double x, double y, double z)
        {
            double dx = X - x, dy = Y - y, dz = Z - z;
            return dx * dx + dy * dy + dz * dz;
        }
        public double SquareDistanceTo(Vec3d pos) => SquareDistanceTo(pos.X, pos.Y, pos.Z);
        public double SquareDistanceTo(EntityPos pos) => SquareDistanceTo(pos.X, pos.Y, pos.Z);
        public double HorDistanceTo(Vec3d pos)
        {
            double dx = X - pos.X, dz = Z - pos.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Unit vector the entity looks along: yaw 0 looks toward +Z, yaw pi/2 toward +X, pitch above 0 looks up.</summary>
        public Vec3f GetViewVector() => GetViewVector(Pitch, Yaw);
        public static Vec3f GetViewVector(float pitch, float yaw)
        {
            float cosPitch = (float)Math.Cos(pitch);
            return new Vec3f(cosPitch * (float)Math.Sin(yaw), (float)Math.Sin(pitch), cosPitch * (float)Math.Cos(yaw));
        }

        public EntityPos Copy()
        {
            var p = new EntityPos(X, Y, Z, Yaw, Pitch, Roll) { Dimension = Dimension, HeadYaw = HeadYaw, HeadPitch = HeadPitch };
            p.Motion = new Vec3d(Motion.X, Motion.Y, Motion.Z);
            return p;
        }

        public override string ToString() => "XYZ: " + X + "/" + Y + "/" + Z + ", YPR " + Yaw + "/" + Pitch + "/" + Roll + ", Dim " + Dimension;
    }
}
