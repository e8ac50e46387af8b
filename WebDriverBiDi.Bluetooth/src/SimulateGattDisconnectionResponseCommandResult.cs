/*
 * Declares a result record that adds no members to EmptyResult, so this response carries no data.
 */
namespace WebDriverBiDi.Bluetooth;

public record SimulateGattDisconnectionResponseCommandResult
    : EmptyResult;
