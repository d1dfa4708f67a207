/*
 * Builds a camera-facing or direction-oriented ribbon ("tail") from a ring buffer of positions and
 * uploads it as a triangle strip. BillboardTailSpline fits a cubic through the buffered keys so
 * that BillboardTailUploader can add extra slices between them. Upload fills the shared _vertices
 * array and _currentPrimitiveCount, and Draw renders those results, so Upload must run before each
 * Draw. Keys are always read backwards from head, so key 0 is the newest point and the ribbon runs
 * from head toward older entries.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Runtime.InteropServices;
using Engine.Base;

namespace Engine.Device
{
  /// <summary>
  /// Sequential layout keeps the fields in declaration order, which the byte offsets 0, 12 and 28
  /// in VertexElements depend on.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct BillboardTailVert
  {
    public Vector3 Position;
    public Vector4 Color;
    public Vector4 TexCoord;

    public readonly static VertexElementArray VertexElements;

    public static int SizeInBytes
    {
      // Eleven floats give 44 bytes: a Vector3 position (12) plus two Vector4 values (16 each).
      get { return (3 + 4 + 4) * sizeof(float); }
    }
    static BillboardTailVert()
    {
      // Each offset is the sum of the sizes before it: Color starts after the 12-byte position,
      // and TexCoord starts at 12 + 16 = 28.
      VertexElements = new VertexElementArray(new VertexElement[] 
      {
        new VertexElement( 0, 0, VertexElementFormat.Vector3,
          VertexElementMethod.Default, VertexElementUsage.Position, 0 ),
		    new VertexElement( 0, 12, VertexElementFormat.Vector4,
          VertexElementMethod.Default, VertexElementUsage.Color,    0 ),
        new VertexElement( 0, 28, VertexElementFormat.Vector4,
          VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0 ),
        });
    }
  }
  /// <summary>
  /// Computes per-segment cubic coefficients through ring-buffer keys by solving the usual tangent
  /// system of a natural cubic spline, then evaluates one segment at a time.
  /// </summary>
  public class BillboardTailSpline
  {
    struct Coefficient
    {
      public Vector3 B;
      public Vector3 C;
      public Vector3 D;
    }
    /// <summary>
    /// Holds one entry per segment, so the default capacity suits up to 16 keys; SetLength enlarges
    /// all four arrays together.
    /// </summary>
    Coefficient[] _coefficients = new Coefficient[15];
    /// <summary>
    /// gamma, delta and D are scratch arrays for the tridiagonal solve, reused between calls to
    /// avoid allocating.
    /// </summary>
    float[] gamma = new float[16];
    Vector3[] delta = new Vector3[16];
    Vector3[] D = new Vector3[16];

    public void SetLength(int length)
    {
      // Capacity only grows, so a shorter length keeps the larger arrays and their stale entries
      // past the new key count.
      if (length <= D.Length)
      {
        return;
      }
      System.Diagnostics.Debug.Assert(length > 1);
      _coefficients = new Coefficient[length - 1];
      gamma = new float[length];
      delta = new Vector3[length];
      D = new Vector3[length];
    }
    /// <summary>
    /// Evaluates segment key0 (from key key0 to key key0+1) as key + B t + C t² + D t³, using
    /// coefficients from the last CalcCoefficients call; the pool, head and length must match that
    /// call.
    /// </summary>
    public void Interpolate(out Vector3 result, float t, int key0, Vector3[] tailPool, int head, int length)
    {
      System.Diagnostics.Debug.Assert(t >= 0 && t <= 1);
      System.Diagnostics.Debug.Assert(_coefficients.Length > 0);
      System.Diagnostics.Debug.Assert(key0 < _coefficients.Length);
      result = GetKey(tailPool, head, length, key0) + _coefficients[key0].B * t + _coefficients[key0].C * (t * t) + _coefficients[key0].D * (t * t * t);
    }
    public void CalcCoefficients(Vector3[] tailPool, int head, int length)
    {
      int keyNB = length;
      if (keyNB < 2)
      {
        throw new Exception("cubic interpolator coefficients calculation warning: invalid keyNB(<2)!");
      }
      // The forward pass solves 2D0 + D1 = 3(k1 − k0), D(i−1) + 4Di + D(i+1) = 3(k(i+1) − k(i−1))
      // and a mirrored last row; gamma holds the reciprocals of the reduced diagonal.
      gamma[0] = 0.5f;
      for (int i = 1; i < keyNB - 1; i++)
      {
        gamma[i] = 1f / (4 - gamma[i - 1]);
      }
      gamma[keyNB - 1] = 1f / (2 - gamma[keyNB - 1 - 1]);

      delta[0] = (GetKey(tailPool, head, length, 1) - GetKey(tailPool, head, length, 0)) * 3f * gamma[0];
      for (int i = 1; i < keyNB - 1; i++)
      {
        delta[i] = ((GetKey(tailPool, head, length, i + 1) - GetKey(tailPool, head, length, i - 1)) * 3f - delta[i - 1]) * gamma[i];
      }
      delta[keyNB - 1] = ((GetKey(tailPool, head, length, keyNB - 1) - GetKey(tailPool, head, length, keyNB - 1 - 1)) * 3f - delta[keyNB - 1 - 1]) * gamma[keyNB - 1];

      // Back substitution starts from the last tangent and walks toward key 0.
      D[keyNB - 1] = delta[keyNB - 1];
      for (int i = keyNB - 1 - 1; i >= 0; i--)
      {
        D[i] = delta[i] - D[i + 1] * gamma[i];
      }
      // Hermite form per segment: for two keys the solve gives D0 = D1 = diff, so B = diff and C =
      // D = 0, a straight line from key 0 to key 1.
      for (int i = 0; i < keyNB - 1; i++)
      {
        _coefficients[i].B = D[i];

        Vector3 diff = (GetKey(tailPool, head, length, i + 1) - GetKey(tailPool, head, length, i));
        _coefficients[i].C = diff * 3 - D[i] * 2 - D[i + 1];
        _coefficients[i].D = diff * -2f + D[i] + D[i + 1];
      }
    }
    /// <summary>
    /// Walks the ring backwards from head, for example head 2, pool size 8, k 3 gives (2 + 8 − 3) %
    /// 8 = 7; adding the pool size keeps the index non-negative for k up to the pool size.
    /// </summary>
    Vector3 GetKey(Vector3[] tailPool, int head, int length, int k)
    {
      return tailPool[(head + tailPool.Length - k) % tailPool.Length];
    }
  }

  /// <summary>
  /// Turns a tail of keys into a strip of left/right vertex pairs, each pair carrying texture V,
  /// width and fade from its position along the tail.
  /// </summary>
  public class BillboardTailUploader
  {
    private int _currentPrimitiveCount;
    private DeviceManager _devMgr;
    private VertexDeclaration _decl;

    /// <summary>
    /// Starts with room for 64 vertices; PrepareBuffer enlarges it when Upload needs more.
    /// </summary>
    BillboardTailVert[] _vertices = new BillboardTailVert[64];
    BillboardTailSpline _spline = new BillboardTailSpline();
    /// <summary>
    /// A second spline so the direction pool can be interpolated in the same pass as the positions.
    /// </summary>
    BillboardTailSpline _splineDir = new BillboardTailSpline();

    public BillboardTailUploader(DeviceManager devMgr)
    {
      _devMgr = devMgr;
      _decl = _devMgr.GetVertexDeclaration(BillboardTailVert.VertexElements);
    }

    /// <summary>
    /// length is the number of keys to read back from head; sliceNum adds that many interpolated
    /// samples between each pair of keys.
    /// </summary>
    public void Upload(ref Vector3 view, Vector2 size, Vector2 texcOffset, Vector3[] tailPool, Vector3[] tailDirPool, bool viewAlign, int head, int length, int sliceNum, ref Vector4 color, bool add, float attenuation)
    {
      Vector3 up = Vector3.Zero;
      Vector3 leftPos, rightPos;
      Vector4 vertColor = color;
      // X selects the ribbon edge (0 right, 1 left), Z and W carry texcOffset, and Y is later set
      // to the fraction of tail length reached.
      Vector4 xRightVec = new Vector4(Vector2.Zero, texcOffset.X, texcOffset.Y);
      Vector4 xLeftVec = new Vector4(Vector2.UnitX, texcOffset.X, texcOffset.Y);
      int dropVertCountPerPrimitiveExceptLast = 2;
      // Each key emits one pair and each slice adds one more pair per segment; for example length
      // 3 and sliceNum 2 give 6 + 8 = 14 vertices.
      int totalVerts = (length * dropVertCountPerPrimitiveExceptLast + (length - 1) * sliceNum * dropVertCountPerPrimitiveExceptLast);
      PrepareBuffer(totalVerts);

      // A strip of V vertices draws V − 2 triangles; with 14 vertices this is 2 × (2 + 4) = 12.
      _currentPrimitiveCount = (length - 1) * (2 + sliceNum + sliceNum);
      int i = 0;

      if (viewAlign)
      {
        if (sliceNum > 0)
        {
          _spline.SetLength(length);
          _spline.CalcCoefficients(tailPool, head, length);
          // The first pass only measures the sampled curve length, so the second pass can turn the
          // running length into a 0..1 fraction.
          float totallen = 0;
          for (int j = 0; j < length - 1; j++)//j indicates the primitive
          {
            int currKey = (head - j + tailPool.Length) % tailPool.Length;
            Vector3 lastPosSampled = tailPool[currKey];
            // t runs k/(sliceNum + 1) for k = 1..sliceNum+1, so sliceNum 2 samples at 1/3, 2/3 and
            // 1, and the last sample lands on the next key.
            for (int k = 1; k < sliceNum + 2; k++)
            {
              Vector3 currPosSampled;
              _spline.Interpolate(out currPosSampled, (float)k / ((float)(sliceNum + 1)), j, tailPool, head, length);
              totallen += (currPosSampled - lastPosSampled).Length();
              lastPosSampled = currPosSampled;
            }
          }
          float buildingLen = 0;
          for (int j = 0; j < length - 1; j++)//j indicates the primitive
          {
            int currKey = (head - j + tailPool.Length) % tailPool.Length;
            Vector3 lastPosSampled = tailPool[currKey];
            for (int k = 1; k < sliceNum + 2; k++)
            {
              Vector3 currPosSampled;
              _spline.Interpolate(out currPosSampled, (float)k / ((float)(sliceNum + 1)), j, tailPool, head, length);
              Vector3 sampleDir = lastPosSampled - currPosSampled;
              // The side vector is perpendicular to both the view vector and the local tail
              // direction, which makes the ribbon face the viewer.
              Vector3.Cross(ref view, ref sampleDir, out up);
              up.Normalize();

              // The pair at t = 0 of the first segment is added once, with full color, full start
              // width and V = 0.
              if (j == 0 && k == 1)
              {
                xRightVec.Y = 0;
                xLeftVec.Y = 0;
                rightPos = lastPosSampled - up * (size.X * 0.5f);
                leftPos = lastPosSampled + up * (size.X * 0.5f);

                _vertices[i].Position = leftPos;
                _vertices[i].Color = color;
                _vertices[i].TexCoord = xLeftVec;
                i++;
                _vertices[i].Position = rightPos;
                _vertices[i].Color = color;
                _vertices[i].TexCoord = xRightVec;
                i++;
              }

              // Uses the length accumulated up to and including this slice.
              buildingLen += sampleDir.Length();
              float percentage = buildingLen / totallen;
              // Width blends linearly from size.X at the head to size.Y at the end; halfway along,
              // with size (4, 2), the half width is 1.5.
              float size2 = (size.X * (1 - percentage) + size.Y * percentage) * 0.5f;

              // Alpha falls linearly from 1 to attenuation: with attenuation 0.2 and percentage
              // 0.5 it is 0.6.
              float new_fAlpha = 1f - (1f - attenuation) * percentage;
              // In additive mode all four channels are scaled, darkening the color; otherwise only
              // alpha changes.
              if (add)
              {
                vertColor = color * new_fAlpha;
              }
              else
              {
                vertColor.W = color.W * new_fAlpha;
              }

              xRightVec.Y = percentage;
              xLeftVec.Y = percentage;
              rightPos = currPosSampled - up * size2;
              leftPos = currPosSampled + up * size2;

              _vertices[i].Position = leftPos;
              _vertices[i].Color = vertColor;
              _vertices[i].TexCoord = xLeftVec;
              i++;
              _vertices[i].Position = rightPos;
              _vertices[i].Color = vertColor;
              _vertices[i].TexCoord = xRightVec;
              i++;

              lastPosSampled = currPosSampled;
            }
          }
        }
        else
        {
          // Without slices the tail is the straight polyline through the keys, measured first for
          // the same 0..1 fraction.
          float totalLength = 0;
          int p = head;
          for (int j = 0; j < length - 1; j++)//j indicates the segment
          {
            int currKey = p;//broken down line segment
            int nextKey = (p - 1 + tailPool.Length) % tailPool.Length;
            totalLength += (tailPool[nextKey] - tailPool[currKey]).Length();
            p = nextKey;
          }

          float buildingLen = 0;
          for (int j = 0; j < length - 1; j++)//j indicates the segment
          {
            // head is a by-value parameter advanced at the end of each iteration, so this loop
            // walks the keys without changing the caller's value.
            int currKey = head;//broken down line segment
            int nextKey = (head - 1 + tailPool.Length) % tailPool.Length;
            Vector3 curPos = tailPool[currKey];
            Vector3 lastPos = tailPool[nextKey];
            Vector3 sampleDir = curPos - lastPos;
            // Here the fraction is taken before adding the segment, so each pair gets the length
            // up to its own key and the first pair gets 0.
            float percentage = buildingLen / totalLength;
            buildingLen += sampleDir.Length();
            float size2 = (size.X * (1 - percentage) + size.Y * percentage) * 0.5f;

            float new_fAlpha = 1f - (1f - attenuation) * percentage;
            if (add)
            {
              vertColor = color * new_fAlpha;
            }
            else
            {
              vertColor.W = color.W * new_fAlpha;
            }

            xRightVec.Y = percentage;
            xLeftVec.Y = percentage;
            Vector3.Cross(ref view, ref sampleDir, out up);
            up.Normalize();
            rightPos = curPos - up * size2;
            leftPos = curPos + up * size2;

            _vertices[i].Position = leftPos;
            _vertices[i].Color = vertColor;
            _vertices[i].TexCoord = xLeftVec;
            i++;
            _vertices[i].Position = rightPos;
            _vertices[i].Color = vertColor;
            _vertices[i].TexCoord = xRightVec;
            i++;

            head = nextKey;
          }
          //last key
          {
            // The oldest key closes the strip with V = 1, end width size.Y and full attenuation.
            if (add)
            {
              vertColor = color * attenuation;
            }
            else
            {
              vertColor.W = color.W * attenuation;
            }
            xRightVec.Y = 1;
            xLeftVec.Y = 1;
            // up still holds the side vector of the last segment, since this key has no following
            // segment of its own.
            rightPos = tailPool[head] - up * (size.Y * 0.5f);
            leftPos = tailPool[head] + up * (size.Y * 0.5f);

            _vertices[i].Position = leftPos;
            _vertices[i].Color = vertColor;
            _vertices[i].TexCoord = xLeftVec;
            i++;
            _vertices[i].Position = rightPos;
            _vertices[i].Color = vertColor;
            _vertices[i].TexCoord = xRightVec;
            i++;
          }
        }
      }
      else//!viewAlign
      {
        // Both widths are scaled by the length of tailDirPool element 0.
        float scale = tailDirPool[0].Length();
        size *= scale;
        if (sliceNum > 0)
        {
          _spline.SetLength(length);
          _spline.CalcCoefficients(tailPool, head, length);
          _splineDir.SetLength(length);
          // The direction pool is read with the same head and length as the positions, so its
          // entries must line up with the position keys.
          _splineDir.CalcCoefficients(tailDirPool, head, length);
          float totallen = 0;
          for (int j = 0; j < length - 1; j++)//j indicates the primitive
          {
            int currKey = (head - j + tailPool.Length) % tailPool.Length;
            Vector3 lastPosSampled = tailPool[currKey];
            for (int k = 1; k < sliceNum + 2; k++)
            {
              Vector3 currPosSampled;
              _spline.Interpolate(out currPosSampled, (float)k / ((float)(sliceNum + 1)), j, tailPool, head, length);
              totallen += (currPosSampled - lastPosSampled).Length();
              lastPosSampled = currPosSampled;
            }
          }
          float buildingLen = 0;
          for (int j = 0; j < length - 1; j++)//j indicates the primitive
          {
            int currKey = (head - j + tailPool.Length) % tailPool.Length;
            Vector3 lastPosSampled = tailPool[currKey];
            for (int k = 1; k < sliceNum + 2; k++)
            {
              Vector3 currPosSampled;
              _spline.Interpolate(out currPosSampled, (float)k / (float)(sliceNum + 1), j, tailPool, head, length);
              // The side vector comes from the interpolated stored direction instead of the view,
              // so the ribbon keeps its own orientation.
              _splineDir.Interpolate(out up, (float)k / (float)(sliceNum + 1), j, tailDirPool, head, length);
              up.Normalize();
              Vector3 sampleDir = lastPosSampled - currPosSampled;
              if (j == 0 && k == 1)
              {
                xRightVec.Y = 0;
                xLeftVec.Y = 0;
                rightPos = lastPosSampled - up * (size.X * 0.5f);
                leftPos = lastPosSampled + up * (size.X * 0.5f);

                _vertices[i].Position = leftPos;
                _vertices[i].Color = color;
                _vertices[i].TexCoord = xLeftVec;
                i++;
                _vertices[i].Position = rightPos;
                _vertices[i].Color = color;
                _vertices[i].TexCoord = xRightVec;
                i++;
              }

              buildingLen += sampleDir.Length();
              float percentage = buildingLen / totallen;
              float size2 = (size.X * (1 - percentage) + size.Y * percentage) * 0.5f;

              float new_fAlpha = 1f - (1f - attenuation) * percentage;
              if (add)
              {
                vertColor = color * new_fAlpha;
              }
              else
              {
                vertColor.W = color.W * new_fAlpha;
              }

              xRightVec.Y = percentage;
              xLeftVec.Y = percentage;
              rightPos = currPosSampled - up * size2;
              leftPos = currPosSampled + up * size2;

              _vertices[i].Position = leftPos;
              _vertices[i].Color = vertColor;
              _vertices[i].TexCoord = xLeftVec;
              i++;
              _vertices[i].Position = rightPos;
              _vertices[i].Color = vertColor;
              _vertices[i].TexCoord = xRightVec;
              i++;

              lastPosSampled = currPosSampled;
            }
          }
        }
        else
        {
          float totalLength = 0;
          int p = head;
          for (int j = 0; j < length - 1; j++)//j indicates the segment
          {
            int currKey = p;//broken down line segment
            int nextKey = (p - 1 + tailPool.Length) % tailPool.Length;
            totalLength += (tailPool[nextKey] - tailPool[currKey]).Length();
            p = nextKey;
          }

          float buildingLen = 0;
          for (int j = 0; j < length - 1; j++)//j indicates the segment
          {
            int currKey = head;//broken down line segment
            int nextKey = (head - 1 + tailPool.Length) % tailPool.Length;
            // The stored direction is used unnormalized here, so its length also scales the half
            // width of this pair.
            up = tailDirPool[currKey];
            Vector3 curPos = tailPool[currKey];
            Vector3 lastPos = tailPool[nextKey];
            Vector3 sampleDir = curPos - lastPos;
            float percentage = buildingLen / totalLength;
            buildingLen += sampleDir.Length();
            float size2 = (size.X * (1 - percentage) + size.Y * percentage) * 0.5f;

            float new_fAlpha = 1f - (1f - attenuation) * percentage;
            if (add)
            {
              vertColor = color * new_fAlpha;
            }
            else
            {
              vertColor.W = color.W * new_fAlpha;
            }

            xRightVec.Y = percentage;
            xLeftVec.Y = percentage;
            rightPos = curPos - up * size2;
            leftPos = curPos + up * size2;

            _vertices[i].Position = leftPos;
            _vertices[i].Color = vertColor;
            _vertices[i].TexCoord = xLeftVec;
            i++;
            _vertices[i].Position = rightPos;
            _vertices[i].Color = vertColor;
            _vertices[i].TexCoord = xRightVec;
            i++;

            head = nextKey;
          }
          //last key
          {
            if (add)
            {
              vertColor = color * attenuation;
            }
            else
            {
              vertColor.W = color.W * attenuation;
            }
            xRightVec.Y = 1;
            xLeftVec.Y = 1;
            // The last pair also uses the raw stored direction of the oldest key.
            rightPos = tailPool[head] - tailDirPool[head] * (size.Y * 0.5f);
            leftPos = tailPool[head] + tailDirPool[head] * (size.Y * 0.5f);

            _vertices[i].Position = leftPos;
            _vertices[i].Color = vertColor;
            _vertices[i].TexCoord = xLeftVec;
            i++;
            _vertices[i].Position = rightPos;
            _vertices[i].Color = vertColor;
            _vertices[i].TexCoord = xRightVec;
            i++;
          }
        }
      }
    }
    /// <summary>
    /// Draws the strip from the most recent Upload once for each pass of the current effect
    /// technique.
    /// </summary>
    public void Draw()
    {
      _devMgr.EnablePointSprite(false);
      _devMgr.GraphicsDevice.VertexDeclaration = _decl;
      _devMgr.CurrentEffect.Begin();
      int count = _devMgr.CurrentEffect.Effect.CurrentTechnique.Passes.Count;
      for (int i = 0; i < count; ++i)
      {
        EffectPass pass = _devMgr.CurrentEffect.Effect.CurrentTechnique.Passes[i];
        pass.Begin();
        // The vertices are passed from client memory each call, and _currentPrimitiveCount limits
        // drawing to the part written by Upload.
        _devMgr.GraphicsDevice.DrawUserPrimitives<BillboardTailVert>(PrimitiveType.TriangleStrip, _vertices, 0, _currentPrimitiveCount);
        pass.End();
      }
      _devMgr.CurrentEffect.End();
    }

    private void PrepareBuffer(int count)
    {
      if (_vertices.Length >= count)
      {
        return;
      }
      // Rounds up to the next multiple of 32 and never shrinks: a request for 70 gives 96, while
      // 64 fits the starting array.
      _vertices = new BillboardTailVert[(count / 32 + 1) * 32];
    }
  }
}
