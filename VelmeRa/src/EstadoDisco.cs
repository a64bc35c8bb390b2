namespace VelmeRa
{
    // Estado de un disco según sus contadores; Desconocido es el valor por defecto.
    internal enum EstadoDisco
    {
        Desconocido,
        Bueno,
        Precaucion,
        Malo
    }
}
