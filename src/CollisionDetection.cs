/*
 * Drops a small cube onto a fixed slab with the ODE physics wrapper and draws both with OpenGL
 * inside an SDL event loop. The constructor builds the world, a falling body with box geometry,
 * and a floor geometry that has no body. Run opens the window, hooks the collision callback, a 60
 * fps tick and the Escape key, then blocks in the event loop. Each tick checks collisions, which
 * calls CollideObjects to add contact joints to a shared group, steps the world by one frame,
 * empties the group and redraws both boxes.
 */
using System;
using OdeDotNet;
using OdeDotNet.Geometry;
using OdeDotNet.Joints;

namespace OdeDotNet.Examples
{
    public class CollisionDetection
    {
        private Box cubeGeom;
        private Box floorGeom;

        World world = new World(0, -9.81f, 0);
        Space space = new Space();
        /// <summary>
        /// Contact joints made in CollideObjects are put here, and Events_Tick empties the group
        /// after each World.Step, so each contact lasts for exactly one step.
        /// </summary>
        JointGroup contactgroup = new JointGroup(0);

        public CollisionDetection()
        {
            // Create World
            world.Erp = 0.2f;
            world.Cfm = 0.000001f;

            // Create a Box Body of Size 1,1,1 with a Mass of 1 and the initial
            // Position 0,7,0
            Body box = world.CreateBody();
            // The floor's top face is at -3.5 + 0.5 = -3.0 and the cube's bottom starts at 7 - 0.5
            // = 6.5, so the cube falls 9.5 units before touching.
            box.Y = 7;
            box.Mass = Mass.Box(1, 1, 1, 1);
            cubeGeom = space.CreateBox(1, 1, 1);
            // Binding the geometry to the body makes collisions use the body's pose; the floor
            // gets no body, so its Position stays where it is set.
            cubeGeom.Body = box;

            // Create a Static Box of 11,1,11 as Floor
            floorGeom = space.CreateBox(11, 1, 11);
            floorGeom.Position = new Vector3(0, -3.5f, 0);

            // Tilts the cube about an axis in the XY plane before the first step.
            box.Quaternion = Quaternion.FromAxisAndAngle(0.5f, 0.5f, 0, 5);
        }

        public void Run()
        {
            InitDisplay();

            space.Collision += CollideObjects;
            SdlDotNet.Events.Tick += Events_Tick;
            // TargetFps is also read in Events_Tick as the step length, so the simulated time per
            // tick is 1/60 s.
            SdlDotNet.Events.TargetFps = 60;
            SdlDotNet.Events.KeyboardDown += Events_KeyboardDown;

            // Blocks until Events_KeyboardDown calls QuitApplication.
            SdlDotNet.Events.Run();
        }

        [STAThread]
        public static void Main()
        {
            CollisionDetection p = new CollisionDetection();
            p.Run();
        }

        public void InitDisplay()
        {
            //// Variables
            float[] mat_ambient = { 0.1f, 0.1f, 0.1f, 0.0f };
            float[] mat_diffuse = { 1.0f, 1.0f, 1.0f, 0.0f };

            //// Activate Double Buffer and Init Window
            SdlDotNet.Video.GLSetAttribute(SdlDotNet.OpenGLAttr.GL_DOUBLEBUFFER, 1);
            SdlDotNet.Video.SetVideoModeWindowOpenGL(640, 480, true);
            SdlDotNet.Video.WindowCaption = "OdeDotNet - Collision Detection";

            //// Setup Projection Matrix
            Tao.OpenGl.Gl.glMatrixMode(Tao.OpenGl.Gl.GL_PROJECTION);
            Tao.OpenGl.Gl.glLoadIdentity();
            // The 4:3 aspect ratio matches the 640x480 window.
            Tao.OpenGl.Glu.gluPerspective(45.0, 4.0 / 3.0, 1, 1000);

            //// Setup View
            Tao.OpenGl.Gl.glMatrixMode(Tao.OpenGl.Gl.GL_MODELVIEW);
            // Places the eye near (11.33, 3.33, 12.67), looking at the origin with +Y up.
            Tao.OpenGl.Glu.gluLookAt(11.0 + 1 / 3.0, 3.0 + 1 / 3.0, 12.0 + 2 / 3.0, 0, 0, 0, 0, 1, 0);

            //// Setup Light
            Tao.OpenGl.Gl.glColorMaterial(Tao.OpenGl.Gl.GL_FRONT_AND_BACK, Tao.OpenGl.Gl.GL_AMBIENT_AND_DIFFUSE);
            // With color material on, the glColor3f call in RenderBox sets each box's ambient and
            // diffuse colour.
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_COLOR_MATERIAL);
            Tao.OpenGl.Gl.glLightfv(Tao.OpenGl.Gl.GL_LIGHT0, Tao.OpenGl.Gl.GL_AMBIENT, mat_ambient);
            Tao.OpenGl.Gl.glLightfv(Tao.OpenGl.Gl.GL_LIGHT0, Tao.OpenGl.Gl.GL_DIFFUSE, mat_diffuse);
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LIGHTING);
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_LIGHT0);

            //// Activate Depth Test and Face Culling
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_NORMALIZE);
            Tao.OpenGl.Gl.glClearDepth(1.0);
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_DEPTH_TEST);
            Tao.OpenGl.Gl.glDepthFunc(Tao.OpenGl.Gl.GL_LEQUAL);
            // RenderBox winds its quads counter-clockwise as seen from outside, so default
            // back-face culling drops the inner faces.
            Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_CULL_FACE);
        }

        public void RenderBox(Box geom, float r, float g, float b)
        {
            float[] M = new float[16];
            Vector3 Pos = geom.Position;
            Matrix3 Rot = geom.Rotation;
            // Rot is indexed as 4*row+col, so Rot[0], Rot[4] and Rot[8] are its first column;
            // writing columns into consecutive slots gives the column-major layout glMultMatrixf
            // expects, and M[12..14] hold the translation.
            M[0] = Rot[0];
            M[1] = Rot[4];
            M[2] = Rot[8];
            M[3] = 0.0f;
            M[4] = Rot[1];
            M[5] = Rot[5];
            M[6] = Rot[9];
            M[7] = 0.0f;
            M[8] = Rot[2];
            M[9] = Rot[6];
            M[10] = Rot[10];
            M[11] = 0.0f;
            M[12] = Pos[0];
            M[13] = Pos[1];
            M[14] = Pos[2];
            M[15] = 1.0f;

            //// Setup Object
            Tao.OpenGl.Gl.glColor3f(r, g, b);
            // Push and pop keep this box's transform from carrying into the next draw.
            Tao.OpenGl.Gl.glPushMatrix();
            Tao.OpenGl.Gl.glMultMatrixf(M);

            //// Draw it
            Vector3 Side = geom.Lengths;

            // These are half extents, so the quads are centred on the geometry origin; the floor's
            // 11 gives cx = 5.5.
            float cx = Side[0] * 0.5f;
            float cy = Side[1] * 0.5f;
            float cz = Side[2] * 0.5f;

            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_QUADS);

            Tao.OpenGl.Gl.glNormal3f(-1.0f, 0.0f, 0.0f); // -X Left
            Tao.OpenGl.Gl.glVertex3f(-cx, -cy, -cz);
            Tao.OpenGl.Gl.glVertex3f(-cx, -cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(-cx, +cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(-cx, +cy, -cz);

            Tao.OpenGl.Gl.glNormal3f(1.0f, 0.0f, 0.0f); // +X Right
            Tao.OpenGl.Gl.glVertex3f(+cx, +cy, -cz);
            Tao.OpenGl.Gl.glVertex3f(+cx, +cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(+cx, -cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(+cx, -cy, -cz);

            Tao.OpenGl.Gl.glNormal3f(0.0f, -1.0f, 0.0f); // -Y Down
            Tao.OpenGl.Gl.glVertex3f(+cx, -cy, -cz);
            Tao.OpenGl.Gl.glVertex3f(+cx, -cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(-cx, -cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(-cx, -cy, -cz);

            Tao.OpenGl.Gl.glNormal3f(0.0f, 1.0f, 0.0f); // +Y Up
            Tao.OpenGl.Gl.glVertex3f(-cx, +cy, -cz);
            Tao.OpenGl.Gl.glVertex3f(-cx, +cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(+cx, +cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(+cx, +cy, -cz);

            Tao.OpenGl.Gl.glNormal3f(0.0f, 0.0f, 1.0f); // +Z Front
            Tao.OpenGl.Gl.glVertex3f(-cx, -cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(+cx, -cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(+cx, +cy, +cz);
            Tao.OpenGl.Gl.glVertex3f(-cx, +cy, +cz);

            Tao.OpenGl.Gl.glNormal3f(0.0f, 0.0f, -1.0f); // -Z Back
            Tao.OpenGl.Gl.glVertex3f(-cx, -cy, -cz);
            Tao.OpenGl.Gl.glVertex3f(-cx, +cy, -cz);
            Tao.OpenGl.Gl.glVertex3f(+cx, +cy, -cz);
            Tao.OpenGl.Gl.glVertex3f(+cx, -cy, -cz);
            Tao.OpenGl.Gl.glEnd();

            Tao.OpenGl.Gl.glPopMatrix();
        }

        public void CollideObjects(object sender, CollisionEventArgs e)
        {
            Body b1 = e.Geom1.Body;
            Body b2 = e.Geom2.Body;

            // Try not to collide objects that ARE connected together
            if (b1.ConnectedToExcluding(b2, JointType.ContactJoint))
            {
                return;
            }

            // Up to 13 Contacts per Collision
            ContactGeom[] ContactPoints = e.Geom1.Collide(e.Geom2, 13);

            Contact[] OdeContacts = new Contact[ContactPoints.Length];

            for (int i = 0; i < OdeContacts.Length; i++)
            {
                // Create Contact
                OdeContacts[i] = new Contact();
                OdeContacts[i].Surface.Mode = ContactFlags.Bounce | ContactFlags.SoftCfm;
                // Infinite friction stops sliding; Mu2 takes no effect because Mode lacks its
                // flag.
                OdeContacts[i].Surface.Mu = float.MaxValue;
                OdeContacts[i].Surface.Mu2 = 0.0f;
                // Restitution is 0.1, and bounce only applies when the impact speed is above
                // BounceVelocity.
                OdeContacts[i].Surface.Bounce = 0.1f;
                OdeContacts[i].Surface.BounceVelocity = 0.1f;
                // SoftCfm is active because of the flag in Mode and lets contacts sink slightly.
                OdeContacts[i].Surface.SoftCfm = 0.01f;
                OdeContacts[i].Geom = ContactPoints[i];

                // Create the Joint
                ContactJoint c = world.CreateContactJoint(OdeContacts[i], contactgroup);
                c.Attach(b1, b2);
            }
        }

        void Events_Tick(object sender, SdlDotNet.TickEventArgs e)
        {
            // Simulate
            space.CheckCollisions();
            // Collisions must be checked before stepping so this step uses their contacts; the
            // fixed 1/60 s ignores the real elapsed time.
            world.Step(1.0f / SdlDotNet.Events.TargetFps);
            contactgroup.Empty();

            // Paint Scene
            Tao.OpenGl.Gl.glClear(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT | Tao.OpenGl.Gl.GL_DEPTH_BUFFER_BIT);

            // Paint Objects
            RenderBox(cubeGeom, 0.0f, 1.0f, 0.0f);      // green cube
            // Draw order does not matter because depth testing is enabled in InitDisplay.
            RenderBox(floorGeom, 0.8f, 0.6f, 0.45f);    // sand colored floor

            // Flip Buffers
            SdlDotNet.Video.GLSwapBuffers();
        }

        void Events_KeyboardDown(object sender, SdlDotNet.KeyboardEventArgs e)
        {
            // Keys other than Escape are ignored.
            if (e.Key == SdlDotNet.Key.Escape)
            {
                SdlDotNet.Events.QuitApplication();
            }
        }
    }
}
