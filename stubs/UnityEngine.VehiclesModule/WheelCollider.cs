// Stand-in of the engine's wheel collider types (vehicles module), written from the plug-in's callers (not the real engine).
// The plug-in reaches these only by reflection: the properties and fields below are read and written by name.
namespace UnityEngine
{
    public partial struct WheelFrictionCurve
    {
        public float stiffness { get; set; }
    }

    public partial struct JointSpring
    {
        public float spring;
        public float damper;
    }

    public partial class WheelCollider : Collider
    {
        public WheelFrictionCurve sidewaysFriction { get; set; } = new WheelFrictionCurve { stiffness = 1f };
        public WheelFrictionCurve forwardFriction { get; set; } = new WheelFrictionCurve { stiffness = 1f };
        public JointSpring suspensionSpring { get; set; } = new JointSpring { spring = 35000f, damper = 4500f };
        public float steerAngle { get; set; }
    }
}
