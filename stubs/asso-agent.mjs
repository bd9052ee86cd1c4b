// STAND-IN dell'agente locale di BelroNia (asso-agent.mjs), che non fa parte di questo
// repository: il vero agente fa girare il modello di intelligenza artificiale e le web app.
// Questo risponde soltanto, su 127.0.0.1:8790, a quello che leggono l'avviatore e
// l'installatore. Impostazioni: BELRONIA_MODELLO (il modello scelto) e BELRONIA_RADICE
// (la cartella dei dati); se mancano, i campi restano null. Node.js, nessun pacchetto.
import http from "node:http";

const modello = process.env.BELRONIA_MODELLO || null;
const radice = process.env.BELRONIA_RADICE || null;

http.createServer((richiesta, risposta) => {
  if (richiesta.method === "GET" && richiesta.url === "/stato") {
    risposta.writeHead(200, { "Content-Type": "application/json; charset=utf-8" });
    risposta.end(JSON.stringify({ modello, radice, motorePronto: modello !== null }));
  } else if (richiesta.method === "GET" && richiesta.url === "/") {
    risposta.writeHead(200, { "Content-Type": "text/html; charset=utf-8" });
    risposta.end("<!doctype html><title>BelroNia</title><h1>BelroNia</h1>" +
      "<p>Agente locale in funzione (stand-in): le applicazioni non sono incluse.</p>");
  } else {
    risposta.writeHead(404);
    risposta.end();
  }
}).listen(8790, "127.0.0.1");
