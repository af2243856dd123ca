/*
 * Takes one position-and-direction snapshot of a running process. It passes the helper path, the
 * process identity and the coordinate offsets to GameCoordinateReader.ReadAsync, blocks until the
 * result arrives, and copies the returned ClassPosition into an immutable Coordinates value. A
 * cancellation token limits the wait to the timeout. Any exception, including one raised on
 * cancellation, is logged at debug level and reported as false.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Serilog;

namespace NpcGenDataEditor
{
   /// <summary>
   /// Coordinate snapshot reader backed by the external helper.
   /// </summary>
   public static class AutoCoordinateReader
   {
      public readonly struct Coordinates
      {
         public Coordinates(float x, float y, float z, float dx, float dy, float dz)
         {
            X = x;
            Y = y;
            Z = z;
            DirX = dx;
            DirY = dy;
            DirZ = dz;
         }

         public float X { get; }
         public float Y { get; }
         public float Z { get; }
         public float DirX { get; }
         public float DirY { get; }
         public float DirZ { get; }
      }

      /// <summary>
      /// Reads one position/direction snapshot via the helper; returns false on any failure.
      /// </summary>
      public static bool TryReadViaHelper(Process process, string helperExePath,
                                          CoordinateOffsets offs, out Coordinates coords,
                                          int timeoutMs = 10000)
      {
         // Out parameters must be assigned on every path, so a false return always leaves all six
         // values at zero.
         coords = default;
         try
         {
            using CancellationTokenSource cts = new CancellationTokenSource(timeoutMs);
            // Blocks the calling thread until the asynchronous read finishes; the token is
            // signalled after timeoutMs, which defaults to 10000 ms.
            ClassPosition cp = GameCoordinateReader
                .ReadAsync(helperExePath, GameClientIdentity.FromProcess(process), offs, 0, cts.Token)
                .GetAwaiter().GetResult();
            coords = new Coordinates(cp.PosX, cp.PosY, cp.PosZ, cp.DirX, cp.DirY, cp.DirZ);
            return true;
         }
         catch (Exception ex)
         {
            Log.Debug(ex, "Coordinate snapshot could not be read");
            return false;
         }
      }
   }
}
