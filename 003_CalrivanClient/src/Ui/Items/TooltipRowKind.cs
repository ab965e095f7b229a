namespace Calrivan.Client.Ui.Items;

/// One displayed row of an item tooltip.
public enum TooltipRowKind { Title, Subtitle, Section, Stat, Note, Use, Price }
