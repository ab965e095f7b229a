using Godot;

namespace Calrivan.Client.Hud;

// A gauge drawn in code: a red fill plus darker slanted stripes, neither of
// which comes from the skin.
public partial class HatchBar : Godot.Control
{
    private static readonly Color Fill = new(0.78f, 0.10f, 0.07f, 0.85f);
    private static readonly Color Stripe = new(0.35f, 0.03f, 0.02f, 0.9f);
    private const float StripeSpacing = 6f;

    private float _value;
    public float MaxValue { get; set; } = 100f;

    public HatchBar() => MouseFilter = MouseFilterEnum.Ignore;

    public float Value
    {
        get => _value;
        set
        {
            if (Mathf.IsEqualApprox(_value, value)) return;
            _value = value;
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        // For a width of 200 with value 50 of 100, fill is 100 px.
        float fill = Size.X * Mathf.Clamp(_value / MaxValue, 0f, 1f), height = Size.Y;
        if (fill <= 0) return;

        DrawRect(new Rect2(0, 0, fill, height), Fill);
        // Stripe bands parallel, running bottom-left to top-right, clipped to
        // the fill's width.
        for (float x = -height; x < fill; x += StripeSpacing)
        {
            // Clamping x0 to 0 raises y0 by the same amount, so the clipped stripe keeps its
            // slope.
            float x0 = Mathf.Max(x, 0), y0 = height - (x0 - x);
            float x1 = Mathf.Min(x + height, fill), y1 = height - (x1 - x);
            if (x1 > x0) DrawLine(new Vector2(x0, y0), new Vector2(x1, y1), Stripe, 2f);
        }
    }
}
