// A stand-in for SdlDotNet, which no registry serves: only the members that the example calls,
// handing the work on to SDL 1.2 through Tao.Sdl.
using System;
using Tao.Sdl;

namespace SdlDotNet
{
    public enum OpenGLAttr
    {
        GL_DOUBLEBUFFER = Sdl.SDL_GL_DOUBLEBUFFER
    }

    public enum Key
    {
        Escape = Sdl.SDLK_ESCAPE
    }

    public class TickEventArgs : EventArgs
    {
    }

    public class KeyboardEventArgs : EventArgs
    {
        public Key Key;
    }

    public static class Video
    {
        static Video()
        {
            Sdl.SDL_Init(Sdl.SDL_INIT_VIDEO);
        }

        public static void GLSetAttribute(OpenGLAttr attr, int value)
        {
            Sdl.SDL_GL_SetAttribute((int)attr, value);
        }

        /// <summary>
        /// frame is ignored in this stub; in SdlDotNet, false gives a window without a frame.
        /// </summary>
        public static void SetVideoModeWindowOpenGL(int width, int height, bool frame)
        {
            Sdl.SDL_SetVideoMode(width, height, 0, Sdl.SDL_OPENGL);
        }

        public static string WindowCaption { set { Sdl.SDL_WM_SetCaption(value, value); } }

        public static void GLSwapBuffers()
        {
            Sdl.SDL_GL_SwapBuffers();
        }
    }

    public static class Events
    {
        static bool quit;

        public static event EventHandler<TickEventArgs> Tick;
        public static event EventHandler<KeyboardEventArgs> KeyboardDown;
        public static int TargetFps = 60;

        // Polls SDL's events and ticks at TargetFps until QuitApplication is called
        public static void Run()
        {
            quit = false;
            while (true)
            {
                int start = Sdl.SDL_GetTicks();
                Sdl.SDL_Event e;
                while (Sdl.SDL_PollEvent(out e) != 0)
                {
                    if (e.type == Sdl.SDL_KEYDOWN && KeyboardDown != null)
                    {
                        KeyboardDown(null, new KeyboardEventArgs { Key = (Key)e.key.keysym.sym });
                    }
                }
                if (quit)
                {
                    break;
                }
                if (Tick != null)
                {
                    Tick(null, new TickEventArgs());
                }
                int wait = 1000 / TargetFps - (Sdl.SDL_GetTicks() - start);
                if (wait > 0)
                {
                    Sdl.SDL_Delay(wait);
                }
            }
            Sdl.SDL_Quit();
        }

        public static void QuitApplication()
        {
            quit = true;
        }
    }
}
