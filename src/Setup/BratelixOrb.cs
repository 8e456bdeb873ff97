/*
 * Draws an animated ribbon effect inside a round, shaded disk. The constructor precomputes a
 * background colour and a 0–255 coverage mask for every pixel. The static constructor builds four
 * waves, each holding sampled lip and hem curve points and a colour-and-alpha texture. For each
 * new frame, Render restores the background, bends each wave by the phase, fills its triangle
 * strip into the pixel buffer where the mask allows, and copies the result into a bitmap that Draw
 * scales into the target bounds.
 */
using System.Runtime.InteropServices;

using GcColors = PhoenixGuardian.App.Forms.Theme.GcColors;

namespace PhoenixGuardian.Setup;

// All visible matter is composed by Porter-Duff source-over only.
internal sealed class BratelixOrb : IDisposable {
	/// <summary>
	/// Size is the bitmap's side length and also the scale that Normal and Pixel use to map between
	/// pixels and the range -1..1.
	/// </summary>
	private const int Size = 840;
	/// <summary>
	/// Each sample adds two strip vertices, one on the lip and one on the hem, so each wave is
	/// drawn as 2 * 109 - 2 = 216 triangles.
	/// </summary>
	private const int Samples = 109;
	/// <summary>
	/// The texture has Along rows, indexed by u along the curve, and Across columns, indexed by v
	/// from lip (0) to hem (1).
	/// </summary>
	private const int Along = 192;
	private const int Across = 96;

	/// <summary>
	/// Each array lists flattened x,y control points of a piecewise cubic Bézier, holding 2 + 6 *
	/// spans floats: 14 floats give 2 spans and 20 give 3. Each lip and its hem share their end
	/// points, so every ribbon pinches closed at both ends.
	/// </summary>
	private static readonly Wave[] Waves = [
		MakeWave(0,
			[-0.98f,0.10f, -0.98f,-0.36f, -0.59f,-0.98f, -0.03f,-0.97f, 0.46f,-0.99f, 0.80f,-0.65f, 0.93f,-0.30f],
			[-0.98f,0.10f, -0.84f,-0.06f, -0.55f,-0.85f, -0.03f,-0.85f, 0.39f,-0.82f, 0.66f,-0.42f, 0.93f,-0.30f]),
		MakeWave(1,
			[-0.83f,0.39f, -0.72f,0.85f, -0.34f,0.98f, 0.05f,0.93f, 0.48f,0.88f, 0.89f,0.48f, 0.96f,0.04f],
			[-0.83f,0.39f, -0.61f,0.60f, -0.36f,0.75f, 0.03f,0.73f, 0.45f,0.70f, 0.76f,0.43f, 0.96f,0.04f]),
		MakeWave(2,
			[-0.96f,-0.17f, -0.82f,0.37f, -0.51f,0.62f, -0.17f,0.49f, 0.22f,0.35f, 0.67f,-0.03f, 0.97f,-0.07f],
			[-0.96f,-0.17f, -0.99f,0.27f, -0.60f,0.76f, -0.18f,0.70f, 0.34f,0.64f, 0.75f,0.09f, 0.97f,-0.07f]),
		MakeWave(3,
			[-0.98f,-0.06f, -0.86f,-0.40f, -0.51f,-0.16f, -0.16f,-0.29f, 0.19f,-0.42f, 0.47f,-0.79f, 0.70f,-0.65f, 0.88f,-0.56f, 0.79f,-0.24f, 0.97f,0.11f],
			[-0.98f,-0.06f, -0.80f,0.13f, -0.45f,0.03f, -0.11f,-0.12f, 0.23f,-0.24f, 0.50f,-0.64f, 0.70f,-0.53f, 0.84f,-0.45f, 0.79f,-0.10f, 0.97f,0.11f])];

	private readonly Bitmap _bitmap = new(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
	private readonly int[] _background = new int[Size * Size];
	private readonly int[] _pixels = new int[Size * Size];
	private readonly byte[] _mask = new byte[Size * Size];
	private readonly Vertex[] _strip = new Vertex[2 * Samples];
	/// <summary>
	/// Starts at -1, so the first Draw with any other frame number renders.
	/// </summary>
	private long _frame = -1;

	internal BratelixOrb() {
		int medium = GcColors.Base.ToArgb();
		for (int y = 0; y < Size; y++) {
			float ny = Normal(y);
			// Depth runs from about 0.096 at the top row to 0.904 at the bottom. Emission stays at
			// 1 up to depth 0.44, falls to 0.5 at 0.66 and reaches 0 at 0.84. For example, depth
			// 0.55 gives 1 - 0.5 * 0.5 = 0.75.
			float depth = (50 + 420f * y / Size) / 520f;
			float emission = depth < 0.66f ? 1 - 0.50f * Unit((depth - 0.44f) / 0.22f) : 0.50f * (1 - Unit((depth - 0.66f) / 0.18f));
			for (int x = 0; x < Size; x++) {
				float nx = Normal(x);
				float rim = MathF.Sqrt(nx * nx + ny * ny);
				int i = y * Size + x;
				// Coverage is full while rim ≤ 1 - 1/70 and falls to zero at rim 1, which softens
				// the disk edge over about six pixels.
				_mask[i] = (byte)(255f * emission * Unit((1 - rim) * 70));
				if (_mask[i] == 0) {
					_background[i] = medium;
					continue;
				}
				// The rear glow is 1 at the offset point (-0.27, -0.46) and fades linearly to 0 at
				// a distance of 1.25.
				float rear = 1 - Unit(MathF.Sqrt(Sq(nx + 0.27f) + Sq(ny + 0.46f)) / 1.25f);
				int material = LerpRgb(0x100B1A, 0x211630, rear * 0.82f);
				material = LerpRgb(material, 0x24153A, Smooth(0.76f, 1, rim) * 0.75f);
				_background[i] = Blend(medium, material, _mask[i]);
			}
		}
	}

	internal void Draw(Graphics g, Rectangle bounds, double phase, long frame) {
		// Work is cached by frame number, so a new phase with an unchanged frame reuses the last
		// image.
		if (_frame != frame) {
			Render((float)phase);
			_frame = frame;
		}
		g.DrawImage(_bitmap, bounds, 0, 0, Size, Size, GraphicsUnit.Pixel);
	}

	private void Render(float phase) {
		// Restoring the background each frame stops waves from earlier frames from accumulating.
		Array.Copy(_background, _pixels, _background.Length);
		// Each sheet shifts the phase by 1.83 radians, so the waves move out of step. Later waves
		// blend over earlier ones.
		foreach (var (wave, sheet) in Waves.Select((wave, sheet) => (wave, sheet))) {
			for (int i = 0; i < Samples; i++) {
				var point = wave.Points[i];
				float wind = MathF.Cos(9.1f * point.U + phase + sheet * 1.83f);
				// Envelope is zero at both ends, so the pinned end points never move. At u = 0.5
				// the lip can shift about 21 pixels in x and 39 in y.
				float dx = 0.050f * point.Envelope * wind;
				float dy = 0.092f * point.Envelope * MathF.Sin(6.6f * point.U - phase + sheet * 1.83f);
				_strip[2 * i] = new Vertex(Pixel(point.X + dx), Pixel(point.Y + dy), point.U, 0);
				// The hem moves less than the lip and gets an extra wind term, so the ribbon
				// shears as it waves.
				_strip[2 * i + 1] = new Vertex(Pixel(point.Hx + 0.68f * dx),
					Pixel(point.Hy + 0.46f * dy + 0.016f * point.Envelope * wind), point.U, 1);
			}
			// Consecutive triples alternate lip and hem vertices, so the winding flips on every
			// triangle. Raster handles both windings because it divides by the signed area.
			for (int j = 0; j < _strip.Length - 2; j++) Raster(_strip[j], _strip[j + 1], _strip[j + 2], wave.Material);
		}

		var bits = _bitmap.LockBits(new Rectangle(0, 0, Size, Size), System.Drawing.Imaging.ImageLockMode.WriteOnly,
			System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
		// Every written pixel has alpha 255, so the premultiplied format needs no conversion. The
		// finally block unlocks the bitmap even if the copy throws.
		try { Marshal.Copy(_pixels, 0, bits.Scan0, _pixels.Length); }
		finally { _bitmap.UnlockBits(bits); }
	}

	private void Raster(Vertex a, Vertex b, Vertex c, int[] material) {
		float abx = b.X - a.X, aby = b.Y - a.Y, acx = c.X - a.X, acy = c.Y - a.Y;
		float area = abx * acy - aby * acx;
		// Skipping near-zero area avoids dividing by almost nothing in the barycentric step.
		if (MathF.Abs(area) < 0.001f) return;
		float inverse = 1 / area;
		int minX = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X))));
		int maxX = Math.Min(Size - 1, (int)MathF.Ceiling(MathF.Max(a.X, MathF.Max(b.X, c.X))));
		int minY = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))));
		int maxY = Math.Min(Size - 1, (int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))));
		for (int y = minY; y <= maxY; y++) {
			// Pixel centres are sampled, so coverage matches the half-pixel mapping used by
			// Normal.
			float py = y + 0.5f - a.Y;
			for (int x = minX; x <= maxX; x++) {
				int i = y * Size + x;
				if (_mask[i] == 0) continue;
				float px = x + 0.5f - a.X;
				float beta = (px * acy - py * acx) * inverse;
				float gamma = (abx * py - aby * px) * inverse;
				// Beta and gamma are the weights of b and c. A pixel lies inside the triangle only
				// when both are non-negative and their sum is at most 1.
				if (beta < 0 || gamma < 0 || beta + gamma > 1) continue;
				float u = a.U + (b.U - a.U) * beta + (c.U - a.U) * gamma;
				float v = a.V + (b.V - a.V) * beta + (c.V - a.V) * gamma;
				// This is a nearest-texel lookup. For example, u = 0.5 gives row (int)(95.5 + 0.5)
				// = 96.
				int texel = material[(int)(Unit(u) * (Along - 1) + 0.5f) * Across +
				                    (int)(Unit(v) * (Across - 1) + 0.5f)];
				// The texel alpha is scaled by the disk mask. For example, alpha 200 with mask 128
				// gives opacity 100.
				int opacity = (texel >>> 24) * _mask[i] / 255;
				_pixels[i] = Blend(_pixels[i], texel, opacity);
			}
		}
	}

	private static Wave MakeWave(int sheet, float[] lip, float[] hem) {
		var points = new PointSample[Samples];
		for (int i = 0; i < points.Length; i++) {
			float u = i / (float)(points.Length - 1);
			var lp = Bezier(lip, u);
			var hp = Bezier(hem, u);
			points[i] = new PointSample(lp.X, lp.Y, hp.X, hp.Y, u, MathF.Sin(MathF.PI * u));
		}
		var material = new int[Along * Across];
		for (int streamline = 0; streamline < Along; streamline++) {
			float u = streamline / (float)(Along - 1);
			var p = Bezier(lip, u);
			// Visual is 1 near the point (-0.62, -0.96) and reaches 0 once the lip is 2 units away
			// from it.
			float visual = 1 - Smooth(0.02f, 1, MathF.Sqrt(Sq(p.X + 0.62f) + Sq(p.Y + 0.96f)) * 0.5f);
			// The cubed cosine gives narrow bright bands, and the sheet index shifts them for each
			// wave.
			float silk = MathF.Pow(0.5f + 0.5f * MathF.Cos(2 * MathF.PI * (0.83f * u + sheet * 0.23f)), 3);
			// Fades in over the first 12% of u and out over the last 12%.
			float along = Smooth(0, 0.12f, u) * (1 - Smooth(0.88f, 1, u));
			for (int ribbon = 0; ribbon < Across; ribbon++) {
				float across = ribbon / (float)(Across - 1);
				float edge = Smooth(0, 0.034f, across) * (1 - Smooth(0.55f, 1, across));
				float front = MathF.Exp(-Sq((across - 0.13f) * 8));
				float ripple = MathF.Exp(-Sq((across - 0.58f - 0.075f * MathF.Sin(2 * MathF.PI * u + sheet * 0.23f)) * 9));
				int colour = LerpRgb(0x341955, 0x9C5DD9, Unit(.24f + .34f * visual + .22f * silk + .10f * ripple));
				colour = LerpRgb(colour, 0xF5E6FF, front * (0.10f + 0.30f * silk) * (0.62f + 0.38f * visual));
				colour = LerpRgb(colour, 0xB880F0, ripple * (0.06f + 0.13f * silk));
				float fresnel = along * edge * (0.72f * MathF.Exp(-2.55f * across) + .15f * front + .11f * ripple);
				float spectral = along * 0.58f * MathF.Exp(-Sq(across * (24 + 10 * silk))) * (.35f + .65f * silk);
				colour = LerpRgb(colour, 0xF5E6FF, spectral);
				// The summed, clamped highlight becomes the top alpha byte, leaving the 24-bit
				// colour below it. Alpha is mostly near v = 0, so the lip edge reads strongest.
				material[streamline * Across + ribbon] = (int)(255f * Unit(fresnel + spectral)) << 24 | colour;
			}
		}
		return new Wave(points, material);
	}

	private static PointF Bezier(float[] curve, float u) {
		// For example, 14 floats give 2 spans. With u = 0.75 that selects span 1 with t = 0.5, and
		// u = 1 is clamped to the last span with t = 1.
		int spans = (curve.Length - 2) / 6;
		int span = Math.Min(spans - 1, (int)(u * spans));
		float t = u * spans - span, s = 1 - t;
		int i = span * 6;
		float Axis(int axis) => s * s * s * curve[i + axis] + 3 * s * s * t * curve[i + axis + 2] +
			3 * s * t * t * curve[i + axis + 4] + t * t * t * curve[i + axis + 6];
		return new PointF(Axis(0), Axis(1));
	}

	/// <summary>
	/// Maps pixel centres into -1..1, so pixel 0 maps to about -0.9988.
	/// </summary>
	private static float Normal(int p) => (p + .5f) * 2f / Size - 1;
	private static float Pixel(float p) => (p + 1) * Size / 2f;
	private static float Unit(float x) => Math.Clamp(x, 0, 1);
	private static float Sq(float x) => x * x;

	/// <summary>
	/// This is a smoothstep between start and end, which must differ.
	/// </summary>
	private static float Smooth(float start, float end, float value) {
		float x = Unit((value - start) / (end - start));
		return x * x * (3 - 2 * x);
	}

	/// <summary>
	/// The mix is scaled to 0..256, and the forced alpha byte is stripped off.
	/// </summary>
	private static int LerpRgb(int background, int foreground, float mix) =>
		Blend(background, foreground, (int)(mix * 256)) & 0xFFFFFF;

	private static int Blend(int background, int foreground, int opacity) {
		int alpha = 256 - opacity;
		// Red and blue are blended together in one integer. Each channel product is at most 255 *
		// 256, so it fits in the 16 bits between the channels without overlap.
		int rb = ((foreground & 0xFF00FF) * opacity + (background & 0xFF00FF) * alpha) >> 8 & 0xFF00FF;
		int g = ((foreground & 0x00FF00) * opacity + (background & 0x00FF00) * alpha) >> 8 & 0x00FF00;
		// Input alphas are ignored, and the result is always opaque.
		return unchecked((int)0xFF_000000) | rb | g;
	}

	public void Dispose() => _bitmap.Dispose();

	private readonly record struct Vertex(float X, float Y, float U, float V);
	private readonly record struct PointSample(float X, float Y, float Hx, float Hy, float U, float Envelope);
	private sealed record Wave(PointSample[] Points, int[] Material);
}
