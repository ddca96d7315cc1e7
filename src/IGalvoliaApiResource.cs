namespace Galvolia.Api;

// A service that the API application holds one of, handed out by GalvoliaApiApplication.GetResource.
internal interface IGalvoliaApiResource;
