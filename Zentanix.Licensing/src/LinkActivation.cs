/*
 * Declares the three outcomes of activating through a link.
 */
namespace Zentanix.Licensing;

public enum LinkActivation { Activated, Rejected, AlreadyLicensed }
