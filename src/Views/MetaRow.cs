/*
 * An immutable row that pairs a name with a before value and an after value.
 */
namespace SecManager.App.Views;

public sealed record MetaRow(string Name, string Before, string After);
