namespace RENRITIA.Library.Services.ServiceModel { class Placeholder {} }
