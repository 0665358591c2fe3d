/*
 * Keeps one shared 3D model that comes either from a source model file or from a data-saving
 * section, and caches a compressed ".emesh" copy next to the source so later loads can skip the
 * import. Reload picks the source in this order: section data if a section is set, then the cache
 * if it is at least as new as the source file, then a fresh import that applies shape keys and
 * rewrites the cache. Dispose drops only the geometry and index buffer, so Load and GetIndexBuffer
 * rebuild them on demand. Meshes are kept by name in the engine's mesh list, and GetData and
 * SetData must read and write the same field order. GameMeshInstance objects register here to
 * share the geometry.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PriraVio.DefReader;
using PriraVio.IO;
using PriraVio.Utility;
using JALVOTRO.M3D;
using JALVOTRO.Utility;

namespace JALVOTRO.Engine {
    public class GameMesh : IDataSave, INamedData {
        private GrowArray<GameMeshInstance> instances;
        private string path;
        private bool preload;
        private DateTime loaded;
        private Model3DBase mesh;
        private Armature armature;
        private ArmatureBind[] binds;
        private IndexBuffer indices;
        private DataSavingSection section;
        private int section_id;
        public string Name { get; private set; }
        public ModelShapeKeys[] Shape_keys { get; private set; }
        public string Saving_section { get => "Meshes"; }
        public string Type_name { get => "mesh"; }
        public Model3DBase Mesh { get => mesh; }
        public string Path { get => path; }
        public Armature Armature { get => armature; }
        public int Instances { get => instances.Count; }
        public bool Preload { get => preload; }

        /// <summary>
        /// Constructor for Loading
        /// </summary>
        public GameMesh() {
            instances = new GrowArray<GameMeshInstance>(8);
        }

        /// <summary>
        /// Constructor for Reading
        /// </summary>
        public GameMesh(DefValueArray definition, GameEngine engine) : this() {
            if (!definition.ContainsValue("path"))
				return;
			Name = definition.Name;
			// The origin (the engine's Data_path by default) and the "path" value are joined with
			// plain concatenation and no separator is added, so the origin must already end with
			// one.
			path = definition.GetString("path_origin", engine.Data_path) + definition.GetPathString("path");
			if (!File.Exists(path))
				throw new FileNotFoundException("File not found: "+path);
            preload = definition.GetBool("preload");
            definition = definition.GetChild("ShapeKeys");
            if(definition == null) {
                Shape_keys = new ModelShapeKeys[0];
            } else {
                Shape_keys = new ModelShapeKeys[definition.Values.Count];
                for(int i = 0; i < Shape_keys.Length; i++) {
                    Shape_keys[i] = new ModelShapeKeys(definition.Values[i].name, engine.Data_path + definition.GetPathString(definition.Values[i].name));
                }
            }
			// Loading once here builds or refreshes the cache and reads any armature; a mesh that
			// is not preloaded then frees its geometry, and Load brings it back from the cache
			// when it is first used.
			Reload();
			if (!preload)
				Dispose();
			AddOrReplace(engine.Data);
		}

		/// <summary>
		/// Constructor for Reading
		/// </summary>
		public GameMesh(string name, string path, GameEngine engine, bool add_to_game = false) : this() {
			Name = name;
			this.path = path;
            Shape_keys = new ModelShapeKeys[0];
            Reload();
            if (add_to_game)
				AddOrReplace(engine.Data);
		}

		public GameMesh(string name, string path, Model3DBase mesh, GameEngine engine) : this() {
            Name = name;
            this.mesh = mesh;
            Shape_keys = new ModelShapeKeys[0];
            this.path = path;

            Save(GetCompressed());
            Dispose();
            AddOrReplace(engine.Data);
		}

		public GameMesh(Model3DBase mesh, GameEngine engine) : this() {
			this.mesh = mesh;
            Shape_keys = new ModelShapeKeys[0];
        }

		/// <summary>
		/// A mesh with the same Name is swapped out inside a lock on the list and disposed after
		/// the lock is released; otherwise this mesh is simply appended.
		/// </summary>
		public void AddOrReplace(GameEngineData data) {
			GameMesh check = data.GetMesh(Name);
			if (check != null) {
				lock (data.meshes) {
					data.meshes.Remove(check);
					data.meshes.Add(this);
				}
				check.Dispose();
				return;
			}
			lock (data.meshes)
				data.meshes.Add(this);
		}

		/// <summary>
		/// Falls back to this mesh's own armature and returns the first bind whose Armature equals
		/// it with ==, or null when there is no armature or no bind list.
		/// </summary>
		public ArmatureBind GetBind(Armature armature = null) {
			armature ??= this.armature;
			if (armature == null || binds == null)
				return null;
            for (int i = 0; i < binds.Length; i++)
				if (binds[i].Armature == armature)
                    return binds[i];
            return null;
        }

		public void Load() {
			if(mesh == null)
				Reload();
		}

		public void TryReload() {
			// Only file-backed meshes reload here; a mesh read from a section, or one whose file
			// is gone, is left as it is.
			if(section != null || path == null || !File.Exists(path))
                return;
			if(File.GetLastWriteTime(path) > loaded)
				Reload();
			
		}

		/// <summary>
		/// The four listed extensions map to ".emesh"; any other path has its extension changed
		/// to ".emesh".
		/// </summary>
		private string GetCompressed() {
			// ChangeExtension covers any other extension; for example "rock.3ds" becomes
			// "rock.emesh".
			string comp_path = System.IO.Path.ChangeExtension(path, ".emesh");
			if (path.EndsWith(".obj"))
				comp_path = path.Replace(".obj", ".emesh");
			else if (path.EndsWith(".dae"))
				comp_path = path.Replace(".dae", ".emesh");
			else if (path.EndsWith(".fbx"))
				comp_path = path.Replace(".fbx", ".emesh");
			else if (path.EndsWith(".usdc"))
				comp_path = path.Replace(".usdc", ".emesh");
			return comp_path;
        }

		public void Reload() {
			// Section data is read only once; after that mesh is non-null and the method returns
			// early.
			if(section != null) {
				if (mesh != null)
					return;
                mesh = Model3D.Load(section.ReadFileData(section_id));
                loaded = DateTime.Now;
            }
            // Stops when there is no source file, or when a mesh is already loaded and the file
            // has not changed since it was loaded.
            if (path == null || !File.Exists(path) || (mesh != null && File.GetLastWriteTime(path) < loaded))
                return;
			Dispose();
			Model3DBase m = null;
			string comp_path = GetCompressed();
			// The armature is looked up with the cache path minus ".emesh"; the cache or the
			// import below may replace it.
			armature = Armature.Load(comp_path.Replace(".emesh", ""), this, out ArmatureBind[] binds); ;
			this.binds = binds;
			if (File.Exists(comp_path)) {
				DateTime compdate = File.GetLastWriteTime(comp_path);
				DateTime filedate = File.GetLastWriteTime(path);
				// The cache is used only when the source is not newer than it, so editing the
				// source forces a new import.
				if(filedate <= compdate) {
					PriraVio.IO.ReadingStream read = Compressor.Load(comp_path);
					// The data is copied into the engine's own stream type, and the position
					// carries over so reading continues where the compressor's stream stopped.
					JALVOTRO.Utility.ReadingStream s = new JALVOTRO.Utility.ReadingStream(read.GetData());
					s.pos = read.pos;
					loaded = DateTime.Now;
					mesh = Model3DBase.Load(s);
					// The trailing blocks are optional. If the cache ends after the mesh, the
					// current shape keys stay; if it ends after the shape keys, the armature found
					// by Armature.Load stays.
					if(!s.End) {
                        Shape_keys = new ModelShapeKeys[(int)s];
                        for (int i = 0; i < Shape_keys.Length; i++) {
                            Shape_keys[i] = new ModelShapeKeys(s);
                        }
						if (!s.End) {
							armature = new Armature(s);
							this.binds = new ArmatureBind[(int)s];
							for (int i = 0; i < this.binds.Length; i++)
								this.binds[i] = new ArmatureBind(armature, this, s);
						}
					}
					return;
				}
			}
			if(m == null) {
				// ".obj" files go through OBJIO; every other extension goes through Assimp, which
				// can also return an armature with a single bind.
				if (path.EndsWith(".obj")) {
					mesh = OBJIO.Get(path);
				} else {
					M3D.Assimp a = new M3D.Assimp(path);
					mesh = a.GetModelWithAnimation(0, this, out Armature armature, out ArmatureBind armature_bind);
					if(armature != null) {
						this.armature = armature;
						this.binds = new ArmatureBind[1] { armature_bind };
					}
					a.Dispose();
				}
            }
            // Shape keys are fitted to the newly imported mesh only on this path; the cache path
            // has already returned with its stored keys.
            for (int i = 0; i < Shape_keys.Length; i++) {
                Shape_keys[i].Load(mesh);
            }
            loaded = DateTime.Now;
			Save(comp_path);
		}

		/// <summary>
		/// The layout is the mesh, then the shape-key count and keys, then, only when there is an
		/// armature, the armature and a bind count followed by the binds. Reload reads it back in
		/// the same order.
		/// </summary>
		private void Save(string path) {
            JALVOTRO.Utility.SavingStream s = new JALVOTRO.Utility.SavingStream(16);
            mesh.Save(s);
            s += Shape_keys.Length;
            for (int i = 0; i < Shape_keys.Length; i++) {
                Shape_keys[i].GetData(s);
            }
            if (armature != null) {
				Armature.GetData(s);
				if (binds != null) {
					s += binds.Length;
					for (int i = 0; i < binds.Length; i++)
						binds[i].GetData(s);
				} else
					s += 0;
			}
			Compressor.Save(path, s);
		}

		/// <summary>
		/// Load restores the mesh after a Dispose; the index buffer is built once and reused until
		/// Dispose clears it.
		/// </summary>
		public IndexBuffer GetIndexBuffer(GameEngine engine) {
			Load();
			if (indices != null)
				return indices;
			indices = mesh.GetIndexBuffer(engine.Device);
			return indices;
		}

		public void Dispose(GameEngine engine) {
			engine.Data.meshes.Remove(this);
			Dispose();
		}

		/// <summary>
		/// Path, section, shape keys, armature and binds are kept, so a later Load can rebuild the
		/// geometry.
		/// </summary>
		public void Dispose() {
			indices?.Dispose();
            indices = null;
            mesh = null;
		}

		public override string ToString() {
			return Name;
		}

        internal void Register(GameMeshInstance instance) {
            lock (instances)
                instances.Add(instance);
        }

        internal void Unregister(GameMeshInstance instance) {
            lock (instances)
                instances.Remove(instance);
        }

        /// <summary>
        /// Returns the first registered instance, or creates one when there are none; its
        /// constructor registers it here.
        /// </summary>
        public GameMeshInstance GetInstance() {
            if (instances.Count == 0)
                return new GameMeshInstance(this);
            return instances[0];
        }

        /// <summary>
        /// The order written here (name, preload, path, shape keys, armature flag, binds) is the
        /// order SetData reads. Reloading first makes sure the cache file exists and that the shape
        /// keys and armature are up to date.
        /// </summary>
        public void GetData(DataSavingHeader header, DataSavingSection section) {
			JALVOTRO.Utility.SavingStream s = section.S_Stream;
			s += Name;
			s += preload;
            if (mesh == null) {
                Reload();
                Dispose();
            }
            string path = GetCompressed();
            // The cache path is stored relative to the engine's data path by removing that prefix.
            path = path.Replace(header.Engine.Data_path, "");
            s += path;
            section.WriteFile(path);

            s += Shape_keys.Length;
            for (int i = 0; i < Shape_keys.Length; i++) {
                Shape_keys[i].GetData(s);
            }
            if (armature != null) {
                s += true;
                armature.GetData(s);
            } else {
                s += false;
            }
            // A null bind list and an empty one are both written as count 0.
            if (binds == null || binds.Length == 0)
                s += 0;
            else {
                s += binds.Length;
                for (int i = 0; i < binds.Length; i++) {
                    binds[i].GetData(s);
                }
            }
        }

        /// <summary>
        /// Each field is read by converting the stream to the target type, in the order GetData
        /// wrote them. The stored section and file id make Reload take the mesh from the section
        /// instead of from disk.
        /// </summary>
        public void SetData(DataSavingHeader header, DataSavingSection section) {
			JALVOTRO.Utility.ReadingStream s = section.R_Stream;
			Name = s;
			preload = s;
			path = s;
            section_id = section.ReadFileID();
            this.section = section;
			if (preload)
				Reload();
			lock (header.Engine.Data.meshes)
				header.Engine.Data.meshes.Add(this);
            Shape_keys = new ModelShapeKeys[(int)s];
            for (int i = 0; i < Shape_keys.Length; i++) {
                Shape_keys[i] = new ModelShapeKeys(s);
            }
            // The armature flag and the bind list exist only in saves of version 0.1.1 or later;
            // older data ends after the shape keys.
            if (header.Version >= new PriraVio.Utility.Version(0, 1, 1) && s) {
                armature = new Armature(s);
            }
            if(header.Version >= new PriraVio.Utility.Version(0, 1, 1)) {
                int len = s;
                if (len > 0) {
                    binds = new ArmatureBind[len];
                }
                for (int i = 0; i < len; i++) {
                    binds[i] = new ArmatureBind(armature, this, s);
                }
            }
		}
	}
}
