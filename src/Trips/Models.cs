/*
 * Enums for tracker status, how a trip ended and its upload state.
 */
namespace PELDENIX.Tracker2.Trips;

public enum TrackerStatus { NoPlugin, NoGame, Idle, OnJob }
public enum TripOutcome { Delivered, Cancelled, Abandoned }
public enum UploadStatus { Pending, Uploaded, Failed, NotUploaded }
