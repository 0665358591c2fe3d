/*
 * Makes texture creation, data transfer and disposal work from any thread by routing them to the
 * thread that called Initialise. On that thread, or before Initialise, the work runs directly
 * under a lock on the graphics device. Other threads queue it as an action and sleep in 1 ms steps
 * until it has finished, so they wait until the main thread runs the queued actions, such as
 * through the flush methods.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PriraVio.Threading;
using System.Runtime.CompilerServices;
using System.Threading;

namespace JALVOTRO.Utility;

public static class GraphicsWrap
{
    static ThreadActionTasks tasks;
    static int id;

    public static bool MainThread() => id == Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// Only the first call sets the main thread; later calls change nothing.
    /// </summary>
    public static void Initialise()
    {
        if (tasks != null)
            return;

        tasks = new ThreadActionTasks(null);

        id = Thread.CurrentThread.ManagedThreadId;
    }

    /// <summary>
    /// Runs pending work only when called on the main thread; elsewhere it returns at once.
    /// </summary>
    public static void FlushOrIgnore()
    {
        if (tasks == null)
            return;

        if (id != Thread.CurrentThread.ManagedThreadId)
            return;

        if (tasks.Empty == false)
            tasks.PerformAction();
    }

    public static void FullFlush()
    {
        if (tasks == null)
            return;

        // Other threads cannot run the queue and only wait until the main thread has emptied it.
        if (id != Thread.CurrentThread.ManagedThreadId)
        {
            while (tasks.Empty == false)
                Thread.Sleep(1);

            return;
        }

        if (tasks.Empty == false)
            tasks.Flush(true);
    }

    public static void Flush(int ms = 1, int min = 0)
    {
        if (tasks == null)
            return;

        if (id != Thread.CurrentThread.ManagedThreadId)
        {
            while (tasks.Empty == false)
                Thread.Sleep(1);

            return;
        }

        // ms is raised to at least min before the flush.
        if (min > ms)
            ms = min;

        if (tasks.Empty == false)
            tasks.Flush(ms, min);
    }

    private static void FlushAll()
    {
        if (tasks.Empty == false)
            tasks.Flush(true);
    }

    public static Texture2D Get(GraphicsDevice device, int size, SurfaceFormat format) => Get(device, size, size, format);

    public static Texture2D Get(GraphicsDevice device, int width, int height, SurfaceFormat format = SurfaceFormat.Color, bool mipmaps = false)
    {
        if (tasks == null || System.Threading.Thread.CurrentThread.ManagedThreadId == id)
        {
            lock (device)
            {
                return new Texture2D(device, width, height, mipmaps, format);
            }
        }

        Texture2D _texture = null;

        // The closure writes the created texture into _texture, which is read only after Finished
        // turns true.
        var a = tasks.Add(() =>
        {
            _texture = new Texture2D(device, width, height, mipmaps, format);
        }, false);

        while (a.Finished == false)
            Thread.Sleep(1);

        return _texture;
    }

    public static void GetData(Texture2D texture, byte[] data)
    {
        if (tasks == null || System.Threading.Thread.CurrentThread.ManagedThreadId == id)
        {
            lock (texture.GraphicsDevice)
            {
                texture.GetData(data);
            }
        }
        else
        {
            var a = tasks.Add(() =>
            {
                texture.GetData(data);
            }, false);


            while (a.Finished == false)
                Thread.Sleep(1);
        }
    }

    public static void SetData<T>(Texture2D texture, T[] data) where T : struct
    {
        if (texture == null || texture.IsDisposed)
            return;

        if (tasks == null || System.Threading.Thread.CurrentThread.ManagedThreadId == id)
        {
            lock (texture.GraphicsDevice)
            {
                texture.SetData(data);
            }
        }
        else
        {
            // The texture may be disposed between queueing and running, so the check is repeated
            // inside the action.
            var a = tasks.Add(() =>
            {
                if (texture.IsDisposed)
                    return;

                texture.SetData(data);
            }, false);


            while (a.Finished == false)
                Thread.Sleep(1);
        }
    }

    public static void SetData<T>(Texture2D texture, Rectangle? rectangle, T[] data, int start, int count, int level = 0) where T : struct
    {
        if (texture == null || texture.IsDisposed)
            return;

        if (tasks == null || System.Threading.Thread.CurrentThread.ManagedThreadId == id)
        {
            lock (texture.GraphicsDevice)
            {
                texture.SetData(level, rectangle, data, start, count);
            }
        }
        else
        {
            var a = tasks.Add(() =>
            {
                if (texture.IsDisposed)
                    return;

                texture.SetData(level, rectangle, data, start, count);
            }, false);


            while (a.Finished == false)
                Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Needs Initialise first, since it uses the queue without checking for null.
    /// </summary>
    public static ActionReference AddTask(System.Action task, bool perform_if_main = true)
    {
        return tasks.Add(task, true);
    }

    public static void Dispose(Texture2D texture)
    {
        if (texture == null || texture.IsDisposed)
            return;

        if (tasks == null || System.Threading.Thread.CurrentThread.ManagedThreadId == id)
        {
            lock (texture.GraphicsDevice)
            {
                texture.Dispose();
            }
        }
        else
        {
            // The texture may already be disposed by the time the action runs, so it is disposed
            // only if it is still alive.
            var a = tasks.Add(() =>
            {
                if (texture.IsDisposed == false)
                    texture.Dispose();
            }, false);

            while (a.Finished == false)
                Thread.Sleep(1);
        }
    }
}
