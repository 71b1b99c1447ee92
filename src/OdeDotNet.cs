/*
 * Wraps the double-precision native ODE library for C#. The static Ode class holds the native
 * entry points and runs ODE's initialization before the first of them is used. World, Body, Space,
 * Box, JointGroup and ContactJoint each keep a native handle and pass it back on every call.
 * Results that ODE returns as pointers are copied into managed arrays, while Mass and Quaternion
 * have ODE fill arrays they own and then hand those to a body. Space turns ODE's near callback
 * into a Collision event; a handler can then call Collide on the pair, make contact joints in a
 * JointGroup for the next Step and empty the group afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OdeDotNet.Geometry;
using OdeDotNet.Joints;

namespace OdeDotNet
{
    // The native Open Dynamics Engine (libode, double precision)
    internal static class Ode
    {
        /// <summary>
        /// A static constructor runs before any static member of the class is first used, so
        /// dInitODE2 comes before every other native call made through Ode.
        /// </summary>
        static Ode()
        {
            dInitODE2(0);
        }

        /// <summary>
        /// Copies n doubles out of memory that ODE owns into a new managed array, so p must point
        /// at n or more doubles; a geom rotation is read with n = 12.
        /// </summary>
        public static double[] Read(IntPtr p, int n)
        {
            double[] d = new double[n];
            Marshal.Copy(p, d, 0, n);
            return d;
        }

        [DllImport("ode")] static extern int dInitODE2(uint flags);
        [DllImport("ode")] public static extern IntPtr dWorldCreate();
        [DllImport("ode")] public static extern void dWorldSetGravity(IntPtr w, double x, double y, double z);
        [DllImport("ode")] public static extern void dWorldSetERP(IntPtr w, double erp);
        [DllImport("ode")] public static extern void dWorldSetCFM(IntPtr w, double cfm);
        [DllImport("ode")] public static extern int dWorldStep(IntPtr w, double stepsize);
        [DllImport("ode")] public static extern IntPtr dBodyCreate(IntPtr w);
        [DllImport("ode")] public static extern IntPtr dBodyGetPosition(IntPtr b);
        [DllImport("ode")] public static extern void dBodySetPosition(IntPtr b, double x, double y, double z);
        /// <summary>
        /// The array must have dMass's layout: 17 doubles, that is the mass, a centre padded to
        /// four and a 3-by-4 inertia.
        /// </summary>
        [DllImport("ode")] public static extern void dBodySetMass(IntPtr b, double[] mass);
        [DllImport("ode")] public static extern void dBodySetQuaternion(IntPtr b, double[] q);
        [DllImport("ode")] public static extern int dAreConnectedExcluding(IntPtr b1, IntPtr b2, int jointType);
        [DllImport("ode")] public static extern void dMassSetBox([Out] double[] mass, double density, double lx, double ly, double lz);
        [DllImport("ode")] public static extern void dQFromAxisAndAngle([Out] double[] q, double ax, double ay, double az, double angle);
        [DllImport("ode")] public static extern IntPtr dSimpleSpaceCreate(IntPtr space);
        [DllImport("ode")] public static extern void dSpaceCollide(IntPtr space, IntPtr data, NearCallback callback);
        [DllImport("ode")] public static extern IntPtr dCreateBox(IntPtr space, double lx, double ly, double lz);
        [DllImport("ode")] public static extern void dGeomSetBody(IntPtr g, IntPtr b);
        [DllImport("ode")] public static extern IntPtr dGeomGetBody(IntPtr g);
        [DllImport("ode")] public static extern void dGeomSetPosition(IntPtr g, double x, double y, double z);
        [DllImport("ode")] public static extern IntPtr dGeomGetPosition(IntPtr g);
        [DllImport("ode")] public static extern IntPtr dGeomGetRotation(IntPtr g);
        [DllImport("ode")] public static extern void dGeomBoxGetLengths(IntPtr g, [Out] double[] result);
        /// <summary>
        /// The low bits of flags give the most contacts to report, and skip is the byte distance
        /// between one element of contacts and the next.
        /// </summary>
        [DllImport("ode")] public static extern int dCollide(IntPtr o1, IntPtr o2, int flags, [Out] ContactGeom[] contacts, int skip);
        [DllImport("ode")] public static extern IntPtr dJointGroupCreate(int maxSize);
        [DllImport("ode")] public static extern void dJointGroupEmpty(IntPtr group);
        [DllImport("ode")] public static extern IntPtr dJointCreateContact(IntPtr w, IntPtr group, ref Contact contact);
        [DllImport("ode")] public static extern void dJointAttach(IntPtr j, IntPtr b1, IntPtr b2);

        /// <summary>
        /// Matches dNearCallback: a user data pointer and the two geoms that may touch.
        /// </summary>
        public delegate void NearCallback(IntPtr data, IntPtr o1, IntPtr o2);
    }

    public class World
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the world exists before its
        /// gravity is set.
        /// </summary>
        internal IntPtr id = Ode.dWorldCreate();

        public World(float x, float y, float z)
        {
            Ode.dWorldSetGravity(id, x, y, z);
        }

        public float Erp { set { Ode.dWorldSetERP(id, value); } }
        public float Cfm { set { Ode.dWorldSetCFM(id, value); } }

        public Body CreateBody()
        {
            return new Body(Ode.dBodyCreate(id));
        }

        public ContactJoint CreateContactJoint(Contact contact, JointGroup group)
        {
            // The contact is a copy held in this method, and ref passes only its address; the
            // joint goes into group, whose Empty removes it.
            return new ContactJoint(Ode.dJointCreateContact(id, group.id, ref contact));
        }

        public void Step(float stepSize)
        {
            // Advances the world by stepSize seconds, with every joint made so far, contact joints
            // included.
            Ode.dWorldStep(id, stepSize);
        }
    }

    // A body of id zero is ODE's static world, as for a geom with no body
    public class Body
    {
        internal IntPtr id;

        internal Body(IntPtr id)
        {
            this.id = id;
        }

        public float Y
        {
            set
            {
                // ODE gives no setter for one coordinate, so the position is read first and x and
                // z are written back unchanged: a body at (1, 5, 2) given Y = 0 ends at (1, 0, 2).
                double[] p = Ode.Read(Ode.dBodyGetPosition(id), 3);
                Ode.dBodySetPosition(id, p[0], value, p[2]);
            }
        }

        public Mass Mass { set { Ode.dBodySetMass(id, value.m); } }
        public Quaternion Quaternion { set { Ode.dBodySetQuaternion(id, value.q); } }

        // ODE knows no joints of the static world: it is connected to nothing
        public bool ConnectedToExcluding(Body other, JointType type)
        {
            // A zero id returns false before ODE is called; with type ContactJoint (4) the
            // question is whether any joint other than a contact links the two bodies.
            return id != IntPtr.Zero && Ode.dAreConnectedExcluding(id, other.id, (int)type) != 0;
        }
    }

    public class Mass
    {
        /// <summary>
        /// 17 doubles, the size of dMass in double precision; dMassSetBox fills it.
        /// </summary>
        internal double[] m = new double[17];

        public static Mass Box(float density, float lx, float ly, float lz)
        {
            Mass mass = new Mass();
            Ode.dMassSetBox(mass.m, density, lx, ly, lz);
            return mass;
        }
    }

    public class Quaternion
    {
        /// <summary>
        /// ODE's order: w first, then x, y, z.
        /// </summary>
        internal double[] q = new double[4];

        public static Quaternion FromAxisAndAngle(float ax, float ay, float az, float angle)
        {
            Quaternion quaternion = new Quaternion();
            Ode.dQFromAxisAndAngle(quaternion.q, ax, ay, az, angle);
            return quaternion;
        }
    }

    public class Vector3
    {
        readonly float[] v;

        public Vector3(float x, float y, float z)
        {
            v = new float[] { x, y, z };
        }

        /// <summary>
        /// Only 0, 1 and 2 are valid; any other index throws IndexOutOfRangeException.
        /// </summary>
        public float this[int i] { get { return v[i]; } }
    }

    // A rotation as ODE keeps it: 3 rows with a stride of four
    public class Matrix3
    {
        readonly double[] r;

        internal Matrix3(double[] r)
        {
            this.r = r;
        }

        /// <summary>
        /// Index i is row i / 4 and column i % 4, so 4 is row 1, column 0, and indices 3, 7 and 11
        /// are padding; each value is narrowed to float.
        /// </summary>
        public float this[int i] { get { return (float)r[i]; } }
    }
}

namespace OdeDotNet.Geometry
{
    public class CollisionEventArgs : EventArgs
    {
        public Box Geom1, Geom2;
    }

    public class Space
    {
        /// <summary>
        /// A simple space with no parent space.
        /// </summary>
        IntPtr id = Ode.dSimpleSpaceCreate(IntPtr.Zero);
        /// <summary>
        /// Maps native geom handles back to their wrappers; only boxes made by CreateBox are in it,
        /// so a pair with any other geom makes the callback throw KeyNotFoundException.
        /// </summary>
        Dictionary<IntPtr, Box> geoms = new Dictionary<IntPtr, Box>();
        Ode.NearCallback near; // kept here so the collector leaves it while ODE holds it

        public event EventHandler<CollisionEventArgs> Collision;

        public Space()
        {
            near = (data, o1, o2) =>
            {
                // With no subscriber the pair is passed over.
                if (Collision != null)
                {
                    Collision(this, new CollisionEventArgs { Geom1 = geoms[o1], Geom2 = geoms[o2] });
                }
            };
        }

        public Box CreateBox(float lx, float ly, float lz)
        {
            Box box = new Box(Ode.dCreateBox(id, lx, ly, lz));
            // Registering here is what lets the near callback find this Box for its handle.
            geoms[box.id] = box;
            return box;
        }

        // Raises Collision for each pair of geoms that may touch
        public void CheckCollisions()
        {
            // The handlers run inside this call, before it returns; the user data pointer is
            // passed as zero.
            Ode.dSpaceCollide(id, IntPtr.Zero, near);
        }
    }

    public class Box
    {
        internal IntPtr id;

        internal Box(IntPtr id)
        {
            this.id = id;
        }

        public Body Body
        {
            // Each read makes a new wrapper, so two reads are never the same object; a geom with
            // no body gives id zero.
            get { return new Body(Ode.dGeomGetBody(id)); }
            set { Ode.dGeomSetBody(id, value.id); }
        }

        public Vector3 Position
        {
            // Copied out of ODE; when the geom has a body this is the body's position.
            get { return ToVector(Ode.Read(Ode.dGeomGetPosition(id), 3)); }
            set { Ode.dGeomSetPosition(id, value[0], value[1], value[2]); }
        }

        public Matrix3 Rotation { get { return new Matrix3(Ode.Read(Ode.dGeomGetRotation(id), 12)); } }

        public Vector3 Lengths
        {
            get
            {
                // ODE writes a dVector3, which holds four doubles; only the first three are used.
                double[] l = new double[4];
                Ode.dGeomBoxGetLengths(id, l);
                return ToVector(l);
            }
        }

        static Vector3 ToVector(double[] d)
        {
            return new Vector3((float)d[0], (float)d[1], (float)d[2]);
        }

        // The contacts found, at most maxContacts of them
        public ContactGeom[] Collide(Box other, int maxContacts)
        {
            // maxContacts serves both as the array size and as the flags, whose low bits cap the
            // number of contacts.
            ContactGeom[] contacts = new ContactGeom[maxContacts];
            int n = Ode.dCollide(id, other.id, maxContacts, contacts, Marshal.SizeOf(typeof(ContactGeom)));
            // Trimmed to the n contacts found, so boxes that don't touch give an empty array.
            Array.Resize(ref contacts, n);
            return contacts;
        }
    }

    // dContactGeom: position, normal, depth, the two geoms and their sides
    [StructLayout(LayoutKind.Sequential)]
    public struct ContactGeom
    {
        /// <summary>
        /// pw and nw pad the position and normal to ODE's four-double vectors; the fields are
        /// private, so a contact is only passed on into a Contact.
        /// </summary>
        double px, py, pz, pw, nx, ny, nz, nw, depth;
        IntPtr g1, g2;
        int side1, side2;
    }
}

namespace OdeDotNet.Joints
{
    public enum JointType
    {
        /// <summary>
        /// Equal to ODE's dJointTypeContact.
        /// </summary>
        ContactJoint = 4
    }

    [Flags]
    public enum ContactFlags
    {
        /// <summary>
        /// Equal to ODE's dContactBounce and dContactSoftCFM.
        /// </summary>
        Bounce = 0x004,
        SoftCfm = 0x010
    }

    // dSurfaceParameters
    [StructLayout(LayoutKind.Sequential)]
    public struct SurfaceParameters
    {
        public ContactFlags Mode;
        public double Mu, Mu2;
        /// <summary>
        /// The private fields keep dSurfaceParameters' order and size, so the public ones sit at
        /// the offsets ODE reads; left alone they stay zero.
        /// </summary>
        double rho, rho2, rhoN;
        public double Bounce, BounceVelocity;
        double softErp;
        public double SoftCfm;
        double motion1, motion2, motionN, slip1, slip2;
    }

    // dContact
    [StructLayout(LayoutKind.Sequential)]
    public struct Contact
    {
        public SurfaceParameters Surface;
        public ContactGeom Geom;
        /// <summary>
        /// The friction direction, padded to four doubles like every ODE vector.
        /// </summary>
        double fdir1x, fdir1y, fdir1z, fdir1w;
    }

    public class JointGroup
    {
        internal IntPtr id;

        public JointGroup(int maxSize)
        {
            id = Ode.dJointGroupCreate(maxSize);
        }

        public void Empty()
        {
            // Destroys every joint in the group; contact joints made for one step are removed this
            // way before the next.
            Ode.dJointGroupEmpty(id);
        }
    }

    public class ContactJoint
    {
        IntPtr id;

        internal ContactJoint(IntPtr id)
        {
            this.id = id;
        }

        public void Attach(Body b1, Body b2)
        {
            // A Body with id zero attaches that side of the joint to the static world.
            Ode.dJointAttach(id, b1.id, b2.id);
        }
    }
}
