// Espace de noms des journaux, cité par Controllers/IService.cs (rien n'y est encore utilisé)
namespace KeyMaze2Service.Logs
{
}
