/*
 * Outcome of a connector refresh: current, created, updated or failed.
 */
namespace DrareTor.Studio.Services.Agent;

public enum StableConnectorRefresh { UpToDate, Created, Updated, Failed }
