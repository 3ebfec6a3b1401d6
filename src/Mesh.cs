namespace CosmicSaver {
    // GPU mesh handles: vertex array, vertex and index buffers, and vertex count
    class Mesh {
        /// <summary>
        /// OpenGL-style names: vertex array, vertex and index buffers.
        /// </summary>
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;
    }
}
