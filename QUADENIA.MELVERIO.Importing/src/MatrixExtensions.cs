using System.Numerics;

namespace QUADENIA.MELVERIO.Importing
{
    internal static class MatrixExtensions
    {
        /// <summary>
        /// The length of the matrix's transformed X axis, which is the uniform scale of a
        /// scale-rotation-mirror basis such as the converter's: scale(s) * rotation * mirror gives s.
        /// </summary>
        internal static float GetScaleLength(this Matrix4x4 matrix) => new Vector3(matrix.M11, matrix.M12, matrix.M13).Length();
    }
}
