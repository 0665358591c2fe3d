/*
 * Simulates a fireworks show over a city as a list of particles that is advanced each update and
 * drawn as coloured point sprites. The constructor registers the instance in the chunk at its
 * location and in the session's fireworks list, seeds the generator from the city id, and fires
 * two rockets at once. Update moves live particles, sometimes launches another rocket while shots
 * remain, and destroys the instance once no particle was alive and no shots are left. A rocket
 * whose life runs out bursts into a shell of slower particles, and Draw thins particles when
 * zoomed out and sets the ambience volume from camera zoom and distance.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PriraVio.Utility;
using IXVIRO.Data;
using IXVIRO.GameWorld.Users;
using IXVIRO.UI;
using JALVOTRO.Drawing;
using JALVOTRO.Engine;
using System;

namespace IXVIRO.GameWorld.Users
{
    /// <summary>
    /// Fireworks are a visual effect, they are not interactive. 
    /// They are represented as exploding particles.
    /// </summary>
    public class FireworksUser : IUser, IStaticUser
    {
        /// <summary>
        /// City height, passed through WorldMap.GetHeight when drawing.
        /// </summary>
        private float height;
        /// <summary>
        /// Dead particles stay in the list with life 0, and the loops skip them; the count also
        /// feeds GetNextColor.
        /// </summary>
        private GrowArray<Particle> particles;
        private CHash16Bit random;
        private ItemFactor<Color>[] colors;
        /// <summary>
        /// Rockets still to launch after the two fired in the constructor.
        /// </summary>
        private int shots;

        public int ID { get; private set; }
        public DVector Location { get; private set; }
        public UserTypes Type { get => UserTypes.Fireworks; }
        public int Type_id { get => ID; }
        /// <summary>
        /// Destroy sets ID to -1.
        /// </summary>
        public bool Destroyed { get => ID == -1; }

        public FireworksUser(CityUser city, DVector location, ItemFactor<Color>[] colors, GameScene scene)
        {
            Location = location;
            height = city.City.Height;
            this.colors = colors;

            scene.Chunks.Get(Location).AddUser(this);
            // ID is the index returned by the session list, and Destroy passes it back to
            // RemoveAt.
            ID = scene.Session.Fireworks.Add(this);

            particles = new GrowArray<Particle>(32);
            random = new CHash16Bit((int)city.City.City_id);

            // A base of 10 plus a random amount, halved when the fireworks setting is 1; e.g. 24
            // becomes 12.
            shots = 10 + random.NextInt(20);
            if(Main.Settings.fireworks == 1)
                shots /= 2;
            for(int i = 0; i < 2; i++)
                ShootMain();
        }
        public void Draw(int offset, ThreadDrawLayer layers, GameEngine engine)
        {
            if(layers.Zoom > 60f)
                return;

            Coordinates location_temp = new Coordinates((float)Location.Y, (float)Location.X + offset);
            Vector2 location = new Vector2((float)location_temp.GetPositionX(), (float)location_temp.GetPositionYMercator());
            float _height = WorldMap.GetHeight(height);
            int particles_alive = 0;
            // Draws every skip-th particle: zoom 30 gives (30 - 10) / 4 = 5, and any zoom below 18
            // gives 1.
            int skip = Math.Max(((int)layers.Zoom - 10) / 4, 1);

            for(int i = 0; i < particles.Count; i += skip)
            {
                if(particles[i].life <= 0)
                    continue;

                // Only sampled particles with more than 50 life count, so the sound fades before
                // the last sparks die.
                if(particles[i].life > 50)
                    particles_alive++;
                DrawParticle(particles[i], offset, location, _height, layers, engine);
            }

            if(layers.Scene.Camera.Zoom <= 8f && layers.Scene.Session.Speed != Session.PlaySpeed.Pause && particles_alive > 10)
            {
                // Zoom factor runs from 1 at Zoom_min to 0 at zoom 8, then the distance factor
                // goes from 1 at the camera to 0 at distance 8; e.g. distance 2 scales it by 0.75.
                float volume = 1 - ((layers.Scene.Camera.Zoom - CameraControls.Zoom_min) / (8f - CameraControls.Zoom_min));
                volume *= (8f - Vector2.Distance(location, new Vector2(layers.Camera.Position.X, layers.Camera.Position.Z))) / 8f;
                if(volume > 0)
                    engine.Sound_system.Ambience.SetSoundThreadVolume(MainData.Ambience_fireworks.Sound.Name, volume);
            }
        }
        private void DrawParticle(Particle particle, int offset, Vector2 screen, float height, ThreadDrawLayer layers, GameEngine engine)
        {
            // Particle offsets are scaled by 0.01, and the particle's vertical Y becomes height,
            // its Z the map Y.
            Vector3 position = new Vector3(screen.X + particle.position.X * 0.01f, screen.Y + particle.position.Z * 0.01f, height + particle.position.Y * 0.01f);

            // Life above 100 draws at full size and colour; e.g. life 50 gives sizeI 0.5, size
            // 0.0375, colour at half strength, and life under 5 is not drawn.
            float sizeI = MathF.Min(((float)particle.life) / 100, 1);
            if(sizeI < 0.05f)
                return;
            float size = 0.075f * sizeI;
            if(particle.type == 254)
                size *= 0.75f;

            layers.Particles.Add(new VertexPositionColorTexture(position, colors[particle.color].Item * sizeI, new Vector2(size)));
        }
        public void Update(GameScene scene)
        {
            int particlesAlive = 0;
            int delta = scene.Session.Delta;

            // Count is read again on every pass, so burst particles appended by UpdateParticle are
            // advanced in this same loop.
            for(int i = 0; i < particles.Count; i++)
                if(particles[i].life > 0)
                {
                    particles[i] = UpdateParticle(particles[i], delta);
                    particlesAlive++;
                }

            // At most one rocket per update, launched only when NextInt(8) returns 0.
            if(shots > 0 && random.NextInt(8) == 0)
            {
                ShootMain();
                shots--;
            }
            // particlesAlive counts particles that were alive before this update, so the final
            // frame still runs.
            if(particlesAlive == 0 && shots == 0)
            {
                Destroy(scene);
            }
        }
        private void ShootMain()
        {
            float x = random.NextFloat(-0.1f, 0.1f);
            float y = random.NextFloat(-0.1f, 0.1f);
            // Type 0 marks a rocket: it rises with vertical speed 10 and a sideways drift of up to
            // 1.
            particles.Add(new Particle(Vector3.Zero, new Vector3(x, 1f, y) * 10f, (ushort)(50 + random.NextInt(20)), (byte)0, GetNextColor()));
        }
        private byte GetNextColor()
        {
            // The roll comes from the particle count, not from the generator, and walks the
            // cumulative weights; e.g. weights 0.5, 0.3, 0.2 and chance 0.6 pass index 0 and
            // return 1.
            float chance = CHash16Bit.GetFloat(particles.Count);
            for(int i = 0; i < colors.Length; i++)
            {
                if(chance < colors[i].factor)
                {
                    return (byte)i;
                }
                chance -= colors[i].factor;
            }
            return (byte)(colors.Length - 1);
        }
        private Particle UpdateParticle(Particle particle, int delta)
        {
            particle.position += particle.velocity;
            // Each tick keeps 95% of the velocity and adds 9.8 / 400 of gravity; e.g. a rocket's
            // vertical speed 10 becomes 9.4755.
            particle.velocity = particle.velocity - particle.velocity / 20 + new Vector3(0, -9.8f, 0) / 400;
            // Dropping below the ground ends the particle, and a rocket then still bursts.
            if(particle.position.Y < 0)
            {
                particle.life = 0;
            }
            if(particle.life > 0)
                particle.life--;

            if(particle.life == 0)
            {
                // Burst size multiplier: setting 1 yields 15 + 30 = 45 particles, any other
                // setting 90.
                int avoid = Main.Settings.fireworks == 1 ? 1 : 2;
                if(particle.type == 0)
                {
                    for(int i = 0; i < 15 * avoid; i++)
                    {
                        float x = random.NextFloat(-1, 1);
                        float y = random.NextFloat(-1, 1);
                        float z = random.NextFloat(-1, 1);
                        particles.Add(new Particle(particle.position, Vector3.Normalize(new Vector3(x, y, z)) * 2f, (ushort)(110 + random.NextInt(30)), (byte)255, GetNextColor()));
                    }
                    // Each direction gets three particles with the same colour at speeds 1.5, 1.45
                    // and 1.4, forming a short streak; type 254 draws at 75% size.
                    for(int i = 0; i < 10 * avoid; i++)
                    {
                        float x = random.NextFloat(-1, 1);
                        float y = random.NextFloat(-1, 1);
                        float z = random.NextFloat(-1, 1);
                        byte c = GetNextColor();
                        particles.Add(new Particle(particle.position, Vector3.Normalize(new Vector3(x, y, z)) * 1.5f, (ushort)(110 + random.NextInt(30)), (byte)255, c));
                        particles.Add(new Particle(particle.position, Vector3.Normalize(new Vector3(x, y, z)) * 1.45f, (ushort)(110 + random.NextInt(20)), (byte)254, c));
                        particles.Add(new Particle(particle.position, Vector3.Normalize(new Vector3(x, y, z)) * 1.4f, (ushort)(110 + random.NextInt(10)), (byte)254, c));
                    }
                }
            }

            // Particle is a struct, so Update must write this copy back into the list.
            return particle;
        }
        public void Select(GameScene scene)
        {
        }
        public void Destroy(GameScene scene)
        {
            // Guards against removing the entry from the session list and chunk twice.
            if(Destroyed)
                return;
            scene.Session.Fireworks.RemoveAt(ID);
            ID = -1;
            scene.Chunks.Get(Location).RemoveUser(this);
        }

        private struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            /// <summary>
            /// Life counts update ticks, and type is 0 for a rocket, 255 for a burst spark and 254
            /// for a trailing spark.
            /// </summary>
            public ushort life;
            public byte type;
            public byte color;

            public Particle(Vector3 position, Vector3 velocity, ushort life, byte type, byte color)
            {
                this.position = position;
                this.velocity = velocity;
                this.life = life;
                this.type = type;
                this.color = color;
            }
        }
    }
}
