/*
 * xUnit tests for the wrapper and its example. One runs the example through the SDL loop, pushes
 * Escape at tick 240 and then reads the cube's private geom by reflection to check where it came
 * to rest. The others check how Collide caps the number of contacts and how Rotation lays out
 * ODE's rows.
 */
using System;
using System.Reflection;
using OdeDotNet;
using OdeDotNet.Examples;
using OdeDotNet.Geometry;
using Tao.Sdl;
using Xunit;

public class CollisionDetectionTests
{
    [Fact]
    public void CubeComesToRestOnFloorAndEscapeEndsRun()
    {
        CollisionDetection program = new CollisionDetection();
        int ticks = 0;
        SdlDotNet.Events.Tick += (sender, e) =>
        {
            // About four seconds of simulated time, then Escape through SDL
            if (++ticks == 240)
            {
                Sdl.SDL_Event key = new Sdl.SDL_Event();
                key.type = key.key.type = Sdl.SDL_KEYDOWN;
                key.key.keysym.sym = Sdl.SDLK_ESCAPE;
                // Run polls events before it raises Tick, so this key is seen at the start of the
                // next loop.
                Sdl.SDL_PushEvent(out key);
            }
            else if (ticks > 300)
            {
                SdlDotNet.Events.QuitApplication(); // Escape was lost: end the run, and fail
            }
        };
        program.Run();

        // Exactly 240 shows that no tick followed the pushed Escape.
        Assert.Equal(240, ticks);
        Box cube = (Box)typeof(CollisionDetection).GetField("cubeGeom", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program);
        // Rest height -2.5, allowing 0.05 either way.
        Assert.InRange(cube.Position[1], -2.55f, -2.45f);
    }

    [Fact]
    public void CollideFindsContactsOnlyBetweenOverlappingBoxesAndNoMoreThanAsked()
    {
        Space space = new Space();
        Box a = space.CreateBox(1, 1, 1);
        Box b = space.CreateBox(1, 1, 1);
        b.Position = new Vector3(3, 0, 0);
        Assert.Empty(a.Collide(b, 13));

        // Face to face the boxes touch in four points
        b.Position = new Vector3(0.9f, 0, 0);
        // The boxes overlap by 0.1 along x; the range allows for how many points ODE reports.
        Assert.InRange(a.Collide(b, 13).Length, 3, 13);
        // Asking for 2 caps the result at 2 even though more points touch.
        Assert.Equal(2, a.Collide(b, 2).Length);
    }

    [Fact]
    public void RotationGivesOdeRowsWithStrideFour()
    {
        Body body = new World(0, 0, 0).CreateBody();
        Box box = new Space().CreateBox(1, 1, 1);
        box.Body = body;
        body.Quaternion = Quaternion.FromAxisAndAngle(0, 0, 1, (float)(Math.PI / 2));

        // A quarter turn about z: rows (0, -1, 0), (1, 0, 0), (0, 0, 1)
        float[] expected = { 0, -1, 0, 0, 1, 0, 0, 0, 0, 0, 1 };
        // Eleven indices cover three rows; i % 4 == 3 skips padding, and index 1, row 0 column 1,
        // is -1.
        for (int i = 0; i < 11; i++)
        {
            if (i % 4 != 3)
            {
                Assert.Equal(expected[i], box.Rotation[i], 5);
            }
        }
    }
}
