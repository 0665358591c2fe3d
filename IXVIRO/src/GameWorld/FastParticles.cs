/*
 * Draws a smoke trail behind a vehicle, using a fixed ring of particles. Update writes a new
 * particle at the vehicle's location each time span time units pass, and interpolates several at
 * once after a long frame. It then moves every particle by its velocity plus a small jitter. Draw
 * walks the ring from oldest to newest, sizing and fading each particle by its place in the queue.
 * The shared index last is the next slot to overwrite, which is also the oldest particle.
 */
using Microsoft.Xna.Framework;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Engine;
using PriraVio.Utility;
using System;

namespace IXVIRO.GameWorld
{
    public class FastParticles
    {
        struct Particle
        {
            public Vector2 position;
            public Vector2 velocity;
            public float height;
        }

        private readonly int span;

        private Particle[] particles;

        /// <summary>
        /// time accumulates update delta up to span, and last is the ring slot written next.
        /// </summary>
        int time, last = 0;

        public FastParticles(int count, int span)
        {
            this.span = span;
            particles = new Particle[count];
        }

        public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine, float fade)
        {
            var _smk = layers.Smoke();

            // Fraction of the current span still to go, used to slide sizes and fades smoothly
            // between spawns.
            float time_multiplier = 1 - (float)time / span;

            for (int i = 0; i < particles.Length; i++)
            {
                // Starting at last visits the ring from the oldest particle (i = 0) to the newest.
                int id = (last + i) % particles.Length;

                var v = new Coordinates(particles[id].position.Y, particles[id].position.X + offset);

                var position = new Vector2((float)v.GetPositionX(), (float)v.GetPositionYMercator());

                // Shrinks linearly from about 0.085 for the oldest particle toward 0.05 for the
                // newest.
                float icon_size = (1 - 1f / particles.Length * (i + time_multiplier)) * 0.035f + 0.05f;

                // A half sine over the queue, so particles fade in, peak mid-trail and fade out
                // again. Example: with 10 particles, i = 5 and a multiplier of 0.5 give sin(3.14 ×
                // 0.55), about 0.99.
                float transparency = (float)Math.Sin(3.14f / particles.Length * (i + time_multiplier));

                MainData.Icon_smoke.Draw(
                    _smk,
                    new Vector3(position.X - icon_size, position.Y + icon_size, particles[id].height),
                    new Vector3(position.X + icon_size, position.Y + icon_size, particles[id].height),
                    new Vector3(position.X - icon_size, position.Y - icon_size, particles[id].height),
                    new Vector3(position.X + icon_size, position.Y - icon_size, particles[id].height),
                    Color.White * transparency * fade * 0.05f, 1f);
            }
        }

        public void Update(VehicleBaseUser user, float height, int delta)
        {
            // Slot of the most recently written particle.
            int last_id = (last - 1 + particles.Length) % particles.Length;

            time += delta;

            // After a frame of at least two spans, one particle is written per elapsed span. They
            // are spread evenly from the newest particle to the vehicle. Example: span 100 and
            // time 350 give three particles at 1/3, 2/3 and the full way, and leave time at 50.
            if (time >= span * 2)
            {
                var last_position = particles[last_id].position;
                var later_position = particles[last_id].position;
                var later_height = particles[last_id].height;

                // if we are going super fast, then time must be greater than several queue times
                int loops = time / span;

                // set time back to normal
                time = time % span;

                // A newest particle still at zero has not been written yet, so the trail starts at
                // the vehicle.
                if (last_position == Vector2.Zero)
                {
                    last_position = GetVector(user.Location);
                }

                for (int i = 0; i < loops; i++)
                {
                    float fc = (i + 1) / (float)(loops);

                    // create new position from factor
                    var position = (GetVector(user.Location) - last_position) * fc + last_position;

                    // create new height
                    var _height = (height - later_height) * fc + later_height;

                    // update buffers
                    particles[last].height = _height;
                    particles[last].velocity = GetVelocity(position, later_position);
                    particles[last++].position = position;

                    // switch later position
                    later_position = position;

                    // ensure queue
                    if (last >= particles.Length)
                    {
                        last = 0;
                    }
                }
            }
            else if (time >= span)
            {
                time -= span;

                // update time line
                particles[last].height = height;
                particles[last].velocity = GetVelocity(GetVector(user.Location), particles[last_id].position);
                particles[last++].position = GetVector(user.Location);

                // ensure queue
                if (last >= particles.Length)
                {
                    last = 0;
                }
            }

            // apply velocity
            var channel_a = new CHash16Bit(0);

            for (int i = 0; i < particles.Length; i++)
            {
                var velocity = new Vector2(
                    channel_a.NextFloat() * 0.002f + particles[i].velocity.X,
                    channel_a.NextFloat() * 0.002f + particles[i].velocity.Y
                    );

                // Velocity is scaled by delta / 60.
                particles[i].position += velocity * delta / 60;
            }
        }

        private Vector2 GetVector(DVector vector)
        {
            return new Vector2((float)vector.X, (float)vector.Y);
        }

        /// <summary>
        /// A 'to' point with either coordinate below 0.0001 gives no velocity. This also covers an
        /// unwritten particle at the origin.
        /// </summary>
        private Vector2 GetVelocity(Vector2 from, Vector2 to)
        {
            if (to.X < 0.0001f || to.Y < 0.0001f)
            {
                return Vector2.Zero;
            }

            return from - to;
        }

        private DVector GetVelocity(Vector2 vector)
        {
            return new DVector((decimal)vector.X, (decimal)vector.Y);
        }
    }
}
