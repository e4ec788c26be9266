/*
 * Serves one local file over HTTP on the loopback address and opens a web viewer whose url
 * parameter points at it. The first call starts an HttpListener and a background thread; later
 * calls only change currentFilePath, which the thread reads on each request. An OPTIONS request
 * gets an empty 200. Any other request gets the current file's bytes whatever path was asked for,
 * or a 404 if the file is gone. Quitting stops the listener and the thread.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using UnityEngine;

public class LocalGaussianServer : MonoBehaviour
{
    [Header("Configuration")]
    public int port = 8081; // Port spécifique pour éviter toute collision avec d'autres projets
    public string viewerBaseUrl = "https://splatviewer.example/splatviewer/dev/index.html";

    private HttpListener listener;
    private Thread serverThread;
    private string currentFilePath;

    // Cette fonction sera ta fonction cible de clic dans UNITY
    public void OpenViewerWithModel(string filePath)
    {
        if (!File.Exists(filePath))
        {
            Debug.LogError("Fichier introuvable : " + filePath);
            return;
        }

        currentFilePath = filePath;

        // The listener is started once and reused by later calls.
        if (listener == null || !listener.IsListening)
        {
            StartServer();
        }

        // Le serveur local étant compatible CORS, on passe l'URL du fichier au viewer via le paramètre `?url=`.
        string fileName = Path.GetFileName(filePath);
        // The file name is escaped into the path, then the whole local URL is escaped again as a
        // query value: "my scan.ply" becomes "my%20scan.ply" inside it.
        string localUrl = $"http://127.0.0.1:{port}/{Uri.EscapeDataString(fileName)}";
        Application.OpenURL(viewerBaseUrl + "?url=" + Uri.EscapeDataString(localUrl));
    }

    private void StartServer()
    {
        listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        serverThread = new Thread(ListenForRequests);
        // A background thread does not keep the process alive at exit.
        serverThread.IsBackground = true;
        serverThread.Start();

        Debug.Log("Splatara Local Server démarré sur le port " + port);
    }

    private void ListenForRequests()
    {
        // GetContext blocks; once the listener is stopped it throws, the catch handles that, and
        // this condition then ends the loop.
        while (listener.IsListening)
        {
            HttpListenerResponse response = null;
            try
            {
                HttpListenerContext context = listener.GetContext();
                response = context.Response;

                // CORS Headers pour satisfaire le viewer web
                response.AppendHeader("Access-Control-Allow-Origin", "*");
                response.AppendHeader("Access-Control-Allow-Methods", "GET, OPTIONS");
                
                // Preflight requests get only the CORS headers and no body.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    response.StatusCode = 200;
                    response.Close();
                    continue;
                }

                if (!string.IsNullOrEmpty(currentFilePath) && File.Exists(currentFilePath))
                {
                    // The whole file is read into memory on every request.
                    byte[] fileBytes = File.ReadAllBytes(currentFilePath);
                    
                    // Type MIME binaire générique
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = fileBytes.Length;
                    response.StatusCode = 200;
                    response.OutputStream.Write(fileBytes, 0, fileBytes.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }

                response.Close();
            }
            catch (Exception e)
            {
                Debug.LogWarning("Serveur local interrompu : " + e.Message);
                // Une réponse interrompue (lecture ou envoi) libère quand même sa connexion.
                response?.Abort();
            }
        }
    }

    private void OnApplicationQuit()
    {
        if (listener != null)
        {
            listener.Stop();
            listener.Close();
        }

        if (serverThread != null)
        {
            serverThread.Abort();
        }
    }
}
