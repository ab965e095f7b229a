/*
 * Four trade stages; None is zero, the value default gives.
 */
namespace Calrivan.Client.Ui.Trade.Model;

public enum TradeStage { None, Asking, Asked, Open }
