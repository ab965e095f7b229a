namespace Calrivan.Client.Persistence.Contracts;

using System.Text.Json;
